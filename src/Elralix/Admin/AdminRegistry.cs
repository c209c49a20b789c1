using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// Реестр модулей Elralix Admin. Таблица хранится в данных текущего AppDomain под ключом,
    /// поэтому все сборки процесса видят одну и ту же таблицу.
    /// </summary>
    public sealed partial class AdminRegistry
    {

    }
}
