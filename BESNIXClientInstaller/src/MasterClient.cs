/*
 * Declares an internal class with no members, fields or behavior.
 */
namespace BESNIXClientInstaller.components {
    class MasterClient
    {

    }
}
