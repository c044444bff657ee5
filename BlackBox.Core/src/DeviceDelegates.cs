/*
 * Delegate types for device events: arrival and removal, connection, settings replies with a
 * driver flag and error code, camera scope data and switching, log messages and model changes.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core
{
    public delegate void DeviceChangeHandler(IDevice device);
    public delegate void ConnectionHandler(IDevice sender);
    public delegate void SettingHandler(IDevice sender, bool driver, uint error);
    public delegate void ScopeHandler(IDevice sender, byte camera, byte led, ScopeType scopeType, uint[] data);
    public delegate void ScopeChangeHandler(IDevice sender, uint camera, uint led, ScopeType scopeType, bool on);
    public delegate void EventOnLogging(string message);
    public delegate void EventOnModelSet(uint modelNo);
}
