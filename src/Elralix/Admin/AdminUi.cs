using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    /// <summary>
    /// Ответ для окна Elralix Admin: первая строка «ui=1», дальше строки «ключ=поле;поле;…», ключ — строчная латиница.
    /// </summary>
    public static partial class AdminUi
    {

    }
}
