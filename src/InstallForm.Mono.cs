using System;
using System.Reflection;
using System.Windows.Forms;

namespace MelvoTia;

/// <summary>
/// Mono's Windows Forms has no Control.DeviceDpi or Form.DpiChanged (.NET Framework 4.7), and its
/// JIT cannot compile a method that names them. These members hide both and hand on to the real
/// ones through reflection where the runtime has them; elsewhere the DPI is 96 and never changes.
/// </summary>
internal sealed partial class InstallForm
{
    private static readonly PropertyInfo? DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");
    private static readonly EventInfo? DpiChangedEvent = typeof(Form).GetEvent("DpiChanged");

    private new int DeviceDpi => DeviceDpiProperty == null ? 96 : (int)DeviceDpiProperty.GetValue(this);

    private new event EventHandler DpiChanged
    {
        add => DpiChangedEvent?.AddEventHandler(this, ToDpiChangedHandler(DpiChangedEvent, value));
        remove => DpiChangedEvent?.RemoveEventHandler(this, ToDpiChangedHandler(DpiChangedEvent, value));
    }

    // Binds the same target and method to DpiChangedEventHandler, so that adding and removing match.
    private static Delegate ToDpiChangedHandler(EventInfo dpiChanged, EventHandler handler) =>
        Delegate.CreateDelegate(dpiChanged.EventHandlerType!, handler.Target, handler.Method);
}
