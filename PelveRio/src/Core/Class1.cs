/*
 * Empty public class in the Core namespace, with no members.
 */
namespace PelveRio.Core;

public class Class1
{
}
