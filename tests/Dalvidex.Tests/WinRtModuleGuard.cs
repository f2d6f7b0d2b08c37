using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dalvidex.Tests
{
	/// <summary>
	/// WinRT does not exist on this platform. The first WinRT activation builds CsWinRT's WinRTModule, whose
	/// constructor fails on the missing COM library and leaves a half-built object; that object's finalizer
	/// fails the same way on the finalizer thread and ends the test host. The module is put in place here,
	/// without its constructor and without a finalizer, so a WinRT call still fails with DllNotFoundException
	/// (at RoGetActivationFactory) and nothing is left to finalize.
	/// </summary>
	internal static class WinRtModuleGuard
	{
		[ModuleInitializer]
		internal static void Install()
		{
			Type module = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule");
			FieldInfo instance = module.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
			object placeholder = RuntimeHelpers.GetUninitializedObject(module);
			GC.SuppressFinalize(placeholder);
			instance.SetValue(null, placeholder);
		}
	}
}
