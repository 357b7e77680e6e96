/*
 * COM-visible object that forwards each Call message to the form's HandleCall and returns its
 * reply.
 */
using System.Runtime.InteropServices;

namespace TORVIRIA;

[ComVisible(true)]
public sealed class HostBridge
{
    private readonly MainForm _form;
    public HostBridge(MainForm form){_form=form;}
    public string Call(string message)=>_form.HandleCall(message);
}
