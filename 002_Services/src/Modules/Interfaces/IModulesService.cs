using System.Collections.Generic;
using System.Threading.Tasks;
using Model.Helper;
using Services.Base.Interfaces;
using Model.ControlItems;
using Services.Modules.Enums;

namespace Services.Modules.Interfaces
{
    /// <summary>
    /// Device all modules service state changed event handler
    /// </summary>
    /// <param name="moduleServiceState">Module service state</param>
    public delegate void ModulesServiceStateEventHandler(ModulesServiceStates moduleServiceState);

    /// <summary>
    /// Device all modules service
    /// </summary>
    public interface IModulesService
    {
        /// <summary>
        /// Gets the device all modules service themeChanger
        /// </summary>
        IThemeChanger ThemeChanger { get; }

        /// <summary>
        /// Device all modules service state changed event
        /// </summary>
        event ModulesServiceStateEventHandler StateChanged;

        /// <summary>
        /// Modules the support mode and changed event.
        /// </summary>
        event System.EventHandler<bool> IsSupportModeChanged;

        /// <summary>
        /// Mps parameter and changed event.
        /// </summary>
        event System.EventHandler<bool> MpParameterChanged;

        /// <summary>
        /// Headers the clicked event.
        /// </summary>
        event System.EventHandler<string> HeaderClicked;

        /// <summary>
        /// Gets the device all modules service devices list
        /// </summary>
        IEnumerable<ControlItemModel> ModulesList { get; }

        /// <summary>
        /// List of all modules
        /// </summary>
        IEnumerable<ControlItemModel> CompleteModulesList { get; }

        /// <summary>
        /// Gets the status of the SupportMode.
        /// </summary>
        System.Boolean IsSupportMode { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is update activity Dps active.
        /// </summary>
        System.Boolean IsUpdateActivityDpsActive { get; }

        /// <summary>
        /// Gets the device all modules service all functions
        /// </summary>
        List<object> FunctionGroups { get; set; }

        /// <summary>
        /// Starts reading all modules
        /// </summary>
        /// <returns><c>true</c> if get modules is successed, <c>false</c> otherwise</returns>
        /// <param name="device">Used device</param>
        /// <param name="deviceXml">Used XML file for this device</param>
        /// <param name="translationsFile">Used translations file for this device</param>
        bool GetModules(Device device, string deviceXml, string translationsFile);

        /// <summary>
        /// Gets a value indicating whether this instance is write request pending.
        /// </summary>
        bool IsWriteRequestPending { get; }

        /// <summary>
        /// Starts the polling.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="subGroupName">Name of the sub group.</param>
        /// <param name="mainGroupName">Name of the main group.</param>
        void StartPolling(Device device, string subGroupName = null, string mainGroupName = null);

        /// <summary>
        /// Writes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="count">The count.</param>
        /// <param name="specialFunctionValue">List of special functions</param>
        void Write(ControlItemModel item, int newValue, int count = 1, List<string> specialFunctionValue = null);

        /// <summary>
        /// Writes the ir remote package.
        /// </summary>
        /// <param name="device">The device.</param>
        void WriteIrRemotePackage(Device device);

        /// <summary>
        /// Sleeps this instance.
        /// </summary>
        void OnSleep();

        /// <summary>
        /// Resumes this instance.
        /// </summary>
        void OnResume();

        /// <summary>
        /// Resets this instance.
        /// </summary>
        void Reset();

        /// <summary>
        /// Updates the dp activity.
        /// </summary>
        /// <param name="device">The device.</param>
        Task UpdateDpActivity(Device device);

        /// <summary>
        /// Writes the name of the device.
        /// </summary>
        /// <returns>The device name.</returns>
        /// <param name="device">Device.</param>
        /// <param name="deviceName">Device name.</param>
        /// <param name="xmlName">XML name.</param>
        /// <param name="write">If set to <c>true</c> write.</param>
        Task<bool> WriteDeviceName(Device device, string deviceName, string xmlName, bool write);

        /// <summary>
        /// Sets the support mode.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="isSupportMode">If set to <c>true</c> [is support mode].</param>
        void SetSupportMode(Device device, bool isSupportMode);

        /// <summary>
        /// Updates the support view items list.
        /// </summary>
        /// <param name="subGroupName">Name of the sub group.</param>
        /// <param name="mainGroupName">Name of the main group.</param>
        /// <param name="device">The device.</param>
        void UpdateSupportViewItemsList(string subGroupName, string mainGroupName, Device device);

        /// <summary>
        /// Raises HeaderClicked for the clicked header.
        /// </summary>
        /// <param name="headerName">Name of the header.</param>
        void InvokeHeaderClicked(string headerName);

        /// <summary>
        /// Gets the control item models from reference.
        /// </summary>
        /// <returns>The control item models from reference.</returns>
        /// <param name="dpReference">Dp reference.</param>
        List<ControlItemModel> GetControlItemModelsFromReference(string dpReference);
    }
}
