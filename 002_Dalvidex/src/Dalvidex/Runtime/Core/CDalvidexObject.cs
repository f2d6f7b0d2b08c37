#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// Markers of a visual attribute whose value holds a ##macro##: CDalvidexPropData stores the
	/// value as one of these three-character prefixes plus the attribute name, and resolves it
	/// again through the property, frame or group when it is read.
	/// </summary>
	public static class CDalvidexObject
	{
		public const string VAR_PROP_PREFIX = "@@P";
		public const string VAR_FRAME_PREFIX = "@@F";
		public const string VAR_GROUP_PREFIX = "@@G";
	}
}
