/*
 * A named setting whose value is stored as a string.
 */
namespace Common.Interfaces
{
    public interface ISetting
    {
        string Name { get; set; }
        string Value { get; set; }
    }
}
