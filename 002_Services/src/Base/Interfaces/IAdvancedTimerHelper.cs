/*
 * Factory for IAdvancedTimer instances, which BluetoothService resolves through DependencyService.
 */
namespace Services.Base.Interfaces
{
public interface IAdvancedTimerHelper
{
    IAdvancedTimer GetTimer();
}
}
