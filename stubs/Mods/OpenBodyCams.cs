// Stand-in for the OpenBodyCams mod: only its plug-in, so the plug-in sees it installed.
using BepInEx;

namespace OpenBodyCams
{
    [BepInPlugin("Zaggy1024.OpenBodyCams", "OpenBodyCams", "1.0.0")]
    public class OpenBodyCamsPlugin : BaseUnityPlugin
    {
    }
}
