/*
 * How a wall monitor is used; Extended is the zero value and therefore the default.
 */
namespace Maw.Common.Domain.Enums.Walls
{
    public enum FunctionType
    {
        Extended,
        Mirror,
        Wall
    }
}
