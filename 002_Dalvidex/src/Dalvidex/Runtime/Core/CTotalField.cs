/*
 * Declares CTotalField as a public class that has no members.
 */
namespace Dalvidex.Runtime.Core {
    public class CTotalField {
    }
}
