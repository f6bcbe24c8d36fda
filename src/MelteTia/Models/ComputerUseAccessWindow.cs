/*
 * Declares a model class that holds no properties or behavior.
 */
namespace MelteTia.Models
{
    public class ComputerUseAccessWindow
    {
    }
}
