using UnityEngine;
using GroundBlastFx.Contracts;
using GroundBlastFx.Core;
using GroundBlastFx.Rendering;

namespace GroundBlastFx.Rendering
{
	/// <summary>
	/// Which start transients a frame begins or ends. Several may happen
	/// on one frame.
	/// </summary>
	[System.Flags]
	enum PadFlowEvent
	{
		/// <summary>
		/// Test members with a bitwise AND; HasFlag(None) is always true.
		/// </summary>
		None = 0,
		FeedStart = 1,
		FeedStop = 2,
		PulseStart = 4,
		PulseEnd = 8,
	}
}
