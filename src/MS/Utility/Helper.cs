/*
 * Walks the current call stack to tell whether any frame's method is declared by a given type.
 */
namespace MS.Utility
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Security.Permissions;

    /// <summary>
    ///   helper class
    /// </summary>
    internal class Helper
    {
        /// <summary>Returns true if any method in the call Stack is the same as the parameter Type</summary>
        /// <param name="type">Calling tyep to check for in the stack</param>
        /// <SecurityNote>Does not expose secret information in itself</SecurityNote>
        public static bool IsCallerOfType(Type type)
        {
            // The assert lets the stack walk inspect frame methods even when callers further up
            // lack reflection permission.
            ReflectionPermission permission = new ReflectionPermission(PermissionState.Unrestricted);
            permission.Assert();
            StackTrace stackTrace = new StackTrace();
            // Frame 0 is IsCallerOfType itself, so passing typeof(Helper) always returns true. The
            // match uses DeclaringType exactly, so an inherited method counts for the type that
            // declares it, not for the subclass.
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame stackFrame = stackTrace.GetFrame(i);
                MethodBase methodBase = stackFrame.GetMethod();
                if (type == methodBase.DeclaringType)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
