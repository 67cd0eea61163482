// Stand-in for a second engine library of the caller's, which is not part of this project: its
// moved type needs the core library, found through the moved-types file's search paths.
namespace Engine.Extras
{
	[UnityEngine.Scripting.APIUpdating.MovedFrom(true, "Engine.Tools")]
	public class Gizmo
	{
	}
}
