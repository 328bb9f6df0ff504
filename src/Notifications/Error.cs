/*
 * Holds user-facing error text, read through static properties.
 */
namespace ecl4.connect.Notifications {
    static class Error {
        public static string Code1 => "При обнаружении произошла ошибка. Код ошибки u1. Обратитесь в техподдержку";
    }
}
