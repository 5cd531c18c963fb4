/*
 * Declares an empty public class with no members in the common namespace.
 */
namespace AlvaTo.Common;

public class Class1
{
}
