/*
 * States reported through ModbusServiceStateEventHandler, from module loading to polling, updates
 * and groups.
 */
namespace Services.Modules.Enums
{
    public enum ModulesServiceStates
    {
        ModulesLoaded,
        PropertiesUpdate,
        StartLoading,
        FailedLoading,
        StoppedPolling,
        GroupsChanged,
        ReadyToShow
    }
}
