// Stand-in for the caller's core engine library, which is not part of this project: it declares the
// moved-from attribute under the full name the detector compares with, and a few moved types.
using System;

namespace UnityEngine.Scripting.APIUpdating
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	public class MovedFromAttribute : Attribute
	{
		public MovedFromAttribute(string sourceNamespace) { }

		public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace) { }
	}
}

namespace Engine.Audio
{
	[UnityEngine.Scripting.APIUpdating.MovedFrom("Engine")]
	public class Mixer
	{
		public static int Volume;
	}
}

namespace Engine.Collections
{
	[UnityEngine.Scripting.APIUpdating.MovedFrom(true, "Engine.Legacy")]
	public class Holder<T>
	{
	}
}

namespace Engine.Input
{
	[UnityEngine.Scripting.APIUpdating.MovedFrom(false, "Engine")]
	public class Pad
	{
	}
}
