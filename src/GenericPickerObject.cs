/*
 * Code and description pair, a plain value holder with no logic.
 */
namespace LanneRex
{
    public class GenericPickerObject
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
