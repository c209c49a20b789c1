using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// Протокол Elralix Admin: запрос, ответ, правила имён и лимиты. Без зависимостей сервера.
    /// </summary>
    public static partial class AdminProtocol
    {

    }
}
