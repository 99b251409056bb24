// Stand-in for the host framework's unit conversion (Syrofen.Support.Units). The stand-in converts
// nothing: a value is returned as the model file gives it, whatever working unit is set.
namespace Syrofen.Support.Units
{
    public class UnitConversionManager
    {
        public enum UnitIndex
        {
        }
    }
}
