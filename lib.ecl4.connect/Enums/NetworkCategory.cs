/*
 * Classifies a network connection profile's category, with Unknown as -1.
 */
namespace lib.ecl4.connect.Enums {
    public enum NetworkCategory {
        Unknown = -1,
        Public,
        Private,
        DomainAuthenticated,
    }
}
