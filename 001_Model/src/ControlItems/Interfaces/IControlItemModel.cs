/*
 * A read-only subset of a control item: its control type, datapoint number and type, scale and
 * icon name.
 */
using CommonLib.Enums;
using Model.Enums;

namespace Model.ControlItems.Interfaces
{
    public interface IControlItemModel
    {
        ControlTypes ControlType { get; }
        int DatapointNumber { get; }
        double Scale { get; }
        string IconName { get; }
        ModbusDatapointType DatapointType { get; }
    }
}
