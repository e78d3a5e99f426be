// Stand-in for the xCAD.NET framework (Xarial.XCad), which is not available here: only what the add-in uses.
using SolidWorks.Interop.sldworks;
using Xarial.XCad.UI.Commands;

namespace Xarial.XCad
{
    /// <summary>The CAD application an add-in runs in.</summary>
    public interface IXApplication
    {
        object Sw { get; }
    }
}

namespace Xarial.XCad.SolidWorks
{
    /// <summary>The SolidWorks application as the add-in sees it.</summary>
    public class SwApplication : IXApplication
    {
        public ISldWorks Sw { get; }

        object IXApplication.Sw => Sw;

        internal SwApplication(ISldWorks sw)
        {
            Sw = sw;
        }
    }

    /// <summary>
    /// Base of a SolidWorks add-in. SolidWorks calls ConnectToSW when it loads the add-in and
    /// DisconnectFromSW when it unloads it; they call OnConnect and OnDisconnect.
    /// </summary>
    public abstract class SwAddInEx
    {
        public SwApplication Application { get; private set; }

        public CommandManager CommandManager { get; private set; }

        public bool ConnectToSW(object ThisSW, int cookie)
        {
            Application = new SwApplication((ISldWorks)ThisSW);
            CommandManager = new CommandManager();
            OnConnect();
            return true;
        }

        public bool DisconnectFromSW()
        {
            OnDisconnect();
            return true;
        }

        public virtual void OnConnect()
        {
        }

        public virtual void OnDisconnect()
        {
            CommandManager?.RemoveAll();
        }
    }
}
