/*
 * Registers the plug-in's web-based panel with Rhino when the plug-in loads. The panel gets an
 * icon read from an embedded resource, and the loaded plug-in is exposed through a static
 * Instance.
 */
using Rhino.PlugIns;
using RhinoImageLab.UI;

namespace RhinoImageLab
{
    public class FastRenderPlugin : PlugIn
    {
        public FastRenderPlugin()
        {
            // Instance is assigned in the constructor, so it holds null until Rhino constructs the
            // plug-in.
            Instance = this;
        }

        public static FastRenderPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // load plugin icon from embedded resources
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("RhinoImageLab.EmbeddedResources.plugin-utility.ico");
            var icon = new System.Drawing.Icon(stream);

            // Register panel
            Rhino.UI.Panels.RegisterPanel(this, typeof(ImageLabPanel), "FastRender", icon);
            return LoadReturnCode.Success;
        }
    }
}
