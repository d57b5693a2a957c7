// Stand-in of the host's COM helpers. This machine has no COM and no running applications, so
// GetActiveObject fails the way a missing running object does. Not the host's code.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>The running object registered under the ProgID; throws COMException when there is none.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"No running object is registered for '{progId}'.", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Wraps an object so that its members are read through reflection by name.</summary>
        public static dynamic AsReflectionDynamicWrapper(this object target) => new ReflectionDynamicWrapper(target);

        private class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name,
                    BindingFlags.GetProperty | BindingFlags.GetField, null, target, []);
                return true;
            }
        }
    }
}
