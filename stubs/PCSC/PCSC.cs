// Stand-in for the PC/SC package (not served here): only the members that atrustViewModel calls,
// doing the real work through the system's PC/SC library (winscard).
using System;
using System.Runtime.InteropServices;

namespace PCSC
{
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    /// <summary>
    /// Return codes of winscard; any other code keeps its numeric value.
    /// </summary>
    public enum SCardError
    {
        Success = 0,
        /// <summary>
        /// Only two codes are named here, while the PCSC package's SCardError names many.
        /// </summary>
        NoReadersAvailable = unchecked((int)0x8010002E)
    }

    public class SCardContext : IDisposable
    {
        /// <summary>
        /// Every call goes to winscard.dll, while the PCSC package also picks pcsc-lite on Linux
        /// and macOS.
        /// </summary>
        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(int scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr context);

        [DllImport("winscard.dll")]
        private static extern int SCardIsValidContext(IntPtr context);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardListReadersW")]
        private static extern int SCardListReaders(IntPtr context, string groups, char[] readers, ref int length);

        private IntPtr context = IntPtr.Zero;
        private SCardScope scope;

        public void Establish(SCardScope scope)
        {
            Release();
            this.scope = scope;
            Check((SCardError)SCardEstablishContext((int)scope, IntPtr.Zero, IntPtr.Zero, out context));
        }

        public SCardError CheckValidity()
        {
            return (SCardError)SCardIsValidContext(context);
        }

        public void ReEstablish()
        {
            Establish(scope);
        }

        /// <summary>
        /// The names of the connected readers; empty when there are none.
        /// </summary>
        public string[] GetReaders()
        {
            int length = 0;
            SCardError error = (SCardError)SCardListReaders(context, null, null, ref length);
            if (error == SCardError.NoReadersAvailable)
            {
                return new string[0];
            }
            Check(error);
            char[] readers = new char[length];
            error = (SCardError)SCardListReaders(context, null, readers, ref length);
            if (error == SCardError.NoReadersAvailable)
            {
                return new string[0];
            }
            Check(error);
            // A multi-string: names separated by \0, ending with \0\0.
            return new string(readers, 0, length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Errors raise InvalidOperationException here, where the PCSC package throws its own
        /// PCSCException types.
        /// </summary>
        private static void Check(SCardError error)
        {
            if (error != SCardError.Success)
            {
                throw new InvalidOperationException(string.Format("PC/SC error 0x{0:X8}", (int)error));
            }
        }

        private void Release()
        {
            if (context != IntPtr.Zero)
            {
                SCardReleaseContext(context);
                context = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Release();
        }
    }
}
