/*
 * Confirms that the running assembly carries the expected public key token and a valid strong-name
 * signature, and throws an Exception when either check fails. VerifyStrongNameSignature chooses a
 * path by runtime. On CLR 4 or later outside Mono, ClrHostVerifier reaches the strong-name
 * interface through the CLR hosting COM interfaces. Otherwise VerifyStrongNameKey calls the
 * mscoree export directly. Both paths compare the token first, skip the signature check when the
 * assembly has no file location, and fold any inner exception into one failure message, so success
 * is simply the absence of an exception.
 */
namespace McdHost
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Checks assembly's Strong name.
    /// </summary>
    internal class StrongNameVerifier
    {
        /// <summary>
        /// Direct export used by the older path; U1 marshalling passes each bool as one byte, and
        /// wasVerified reports whether verification actually took place, separately from the return
        /// value.
        /// </summary>
        [DllImport("mscoree.dll", EntryPoint = "StrongNameSignatureVerificationEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern bool StrongNameSignatureVerificationEx(string filePath, [MarshalAs(UnmanagedType.U1)] bool forceVerification, [MarshalAs(UnmanagedType.U1)] ref bool wasVerified);

        #region Attempt to call the strong name validation
        /// <summary>
        /// checks the assembly's strong name
        /// </summary>
        internal static void VerifyStrongNameSignature()
        {
            // Base64 token that the executing assembly's public key token must match byte for byte
            // on both paths.
            string publicKeyToken = "UcvlFk9iCqE=";

            // Mono supports Strong Names, but does not implement the API methods used by the Strong Name validation. 
            // If we validate Mono assemblies, we will always fail.
            if (Environment.Version.Major >= 4 && !IsMono())
            {
                // Reached on CLR 4 or later when the Mono.Runtime type is absent.
                StrongNameVerifier.ClrHostVerifier.VerifyStrongNameViaHost(publicKeyToken);
            }
            else
            {
                // Reached on runtimes before version 4 or on Mono; there a missing mscoree.dll
                // counts as a pass inside VerifyStrongNameKey.
                VerifyStrongNameKey(publicKeyToken);
            }
        }

        /// <summary>
        /// Checks assembly's strong name.
        /// Uses older strong name validation.
        /// </summary>
        /// <param name="publicKeyToken">Base64 Public Key Token. Pass an empty or null string to skip Public Key validation</param>
        internal static void VerifyStrongNameKey(string publicKeyToken)
        {
            // Holds the exception that ended the try block, so its message and type can be added
            // to the final error.
            Exception failure = null;
            bool isValid = false;
            try
            {
                // A null or empty token skips the key comparison and goes straight to the
                // signature check.
                if (!String.IsNullOrEmpty(publicKeyToken))
                {
                    byte[] expectedToken = Convert.FromBase64String(publicKeyToken);
                    if (expectedToken != null)
                    {
                        byte[] actualToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                        // The loop runs over the expected token's length only; if the actual token
                        // is shorter, for example empty for an unsigned assembly, indexing throws
                        // and the general catch records that as the failure.
                        for (int index = 0; index < expectedToken.Length; index++)
                        {
                            if (expectedToken[index] != actualToken[index])
                            {
                                throw new Exception("Public key mistmatch");
                            }
                        }
                    }
                }
                bool wasVerified = false;
                string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // An assembly with no file location has nothing on disk to verify, so it is
                // accepted after the token comparison alone.
                if (location == null || location.Length == 0)
                {
                    isValid = true;
                }
                else
                {
                    // Passing true forces verification even where the runtime would otherwise skip
                    // it.
                    bool result = StrongNameSignatureVerificationEx(location, true, ref wasVerified);
                    // A true result counts only when wasVerified is also true; result true with
                    // wasVerified false still fails.
                    isValid = wasVerified ? result : false;
                    if (!isValid)
                    {
                        throw new Exception(String.Format("Verification via API failed. Verified = {0}, Return={1}, Location={2}", wasVerified, result, location));
                    }
                }
            }
            catch (DllNotFoundException)
            {//this happens when running on MONO, skip it
                // A missing mscoree.dll is treated as a pass, so on such a runtime only the token
                // comparison is enforced.
                isValid = true;
            }
            catch (System.Exception ex)
            {
                failure = ex;
            }

            if (!isValid)
            {
                // Builds one message naming the assembly, then appends the inner exception's
                // message and full type name so the cause survives being rethrown as a plain
                // Exception.
                string message = "Strong name validation for the assembly '" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
                if (failure != null)
                {
                    message = message + failure.Message + " (" + failure.GetType().FullName + ")";
                }
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Detects Mono by whether the Mono.Runtime type can be resolved.
        /// </summary>
        private static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// Strong name validation through the .NET 4 CLR hosting interfaces.
        /// </summary>
        private class ClrHostVerifier
        {
            /// <summary>
            /// Same token comparison and empty-location rule as VerifyStrongNameKey, but the
            /// signature check goes through VerifyAssemblyFile and there is no DllNotFoundException
            /// exemption, so any failure on the COM path ends in an exception.
            /// </summary>
            internal static void VerifyStrongNameViaHost(string publicKeyToken)
            {
                bool isValid = false;
                Exception failure = null;
                try
                {
                    if (publicKeyToken != null && publicKeyToken.Length > 0)
                    {
                        byte[] expectedToken = Convert.FromBase64String(publicKeyToken);
                        if (expectedToken != null)
                        {
                            byte[] actualToken = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                            for (int index = 0; index < expectedToken.Length; index++)
                            {
                                if (expectedToken[index] != actualToken[index])
                                {
                                    throw new Exception("Public Key mistmatch");
                                }
                            }
                        }
                    }
                    string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    if (location == null || location.Length == 0)
                    {
                        isValid = true;
                    }
                    else
                    {
                        isValid = VerifyAssemblyFile(location);
                        if (!isValid)
                        {
                            throw new Exception("Verification via API failed.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                if (!isValid)
                {
                    string message = "Strong name validation for the assembly '" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
                    if (failure != null)
                    {
                        // Unlike the older path, only the inner message is appended, not its type
                        // name.
                        message += failure.Message;
                    }
                    throw new Exception(message);
                }

            }

            #region COM interface definitions for validation
            /// <summary>
            /// With IUnknown-based interop, calls bind by vtable slot, so the Reserved placeholders
            /// keep each used method at its position and must not be removed or reordered.
            /// </summary>
            [ComImport]
            [Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IClrMetaHost
            {
                [PreserveSig]
                int GetRuntime([MarshalAs(UnmanagedType.LPWStr)] string version,
                                                         ref Guid interfaceId, out IntPtr runtime);

                [PreserveSig]
                int GetRuntimeVersion([MarshalAs(UnmanagedType.LPWStr)] string filePath,
                    System.Text.StringBuilder buffer, ref uint bufferLength);

                [PreserveSig]
                int MetaHostReserved01();

                [PreserveSig]
                int MetaHostReserved02();

                [PreserveSig]
                int MetaHostReserved03();

                [PreserveSig]
                int MetaHostReserved04();

                [PreserveSig]
                int MetaHostReserved05();
            }

            /// <summary>
            /// VerifyAssemblySignature follows twenty placeholders, so it sits in the twenty-first
            /// slot after the IUnknown methods.
            /// </summary>
            [ComImport]
            [Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IStrongNameVerifier
            {
                [PreserveSig]
                int StrongNameReserved01();

                [PreserveSig]
                int StrongNameReserved02();

                [PreserveSig]
                int StrongNameReserved03();

                [PreserveSig]
                int StrongNameReserved04();

                [PreserveSig]
                int StrongNameReserved05();

                [PreserveSig]
                int StrongNameReserved06();

                [PreserveSig]
                int StrongNameReserved07();

                [PreserveSig]
                int StrongNameReserved08();

                [PreserveSig]
                int StrongNameReserved09();

                [PreserveSig]
                int StrongNameReserved10();

                [PreserveSig]
                int StrongNameReserved11();

                [PreserveSig]
                int StrongNameReserved12();

                [PreserveSig]
                int StrongNameReserved13();

                [PreserveSig]
                int StrongNameReserved14();

                [PreserveSig]
                int StrongNameReserved15();

                [PreserveSig]
                int StrongNameReserved16();

                [PreserveSig]
                int StrongNameReserved17();

                [PreserveSig]
                int StrongNameReserved18();

                [PreserveSig]
                int StrongNameReserved19();

                [PreserveSig]
                int StrongNameReserved20();

                [PreserveSig]
                int VerifyAssemblySignature([MarshalAs(UnmanagedType.LPWStr)] string filePath,
                    byte forceVerification,
                    ref byte wasVerified);

                [PreserveSig]
                int StrongNameReserved21();

                [PreserveSig]
                int StrongNameReserved22();

                [PreserveSig]
                int StrongNameReserved23();

                [PreserveSig]
                int StrongNameReserved24();
            }

            /// <summary>
            /// GetInterface follows six placeholders, making it the seventh method after the
            /// IUnknown methods.
            /// </summary>
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
            private interface IClrRuntimeInfo
            {
                [PreserveSig]
                int RuntimeInfoReserved01();

                [PreserveSig]
                int RuntimeInfoReserved02();

                [PreserveSig]
                int RuntimeInfoReserved03();

                [PreserveSig]
                int RuntimeInfoReserved04();

                [PreserveSig]
                int RuntimeInfoReserved05();

                [PreserveSig]
                int RuntimeInfoReserved06();

                [PreserveSig]
                int GetInterface(
                    ref Guid classId,
                    ref Guid interfaceId,
                    ref IntPtr result);

                [PreserveSig]
                int RuntimeInfoReserved07();

                [PreserveSig]
                int RuntimeInfoReserved08();

                [PreserveSig]
                int RuntimeInfoReserved09();

                [PreserveSig]
                int RuntimeInfoReserved10();

                [PreserveSig]
                int RuntimeInfoReserved11();
            }
            #endregion

            /// <summary>
            /// Identifiers passed by reference to the hosting calls; the interface ids equal the
            /// Guid attributes on the ComImport declarations above, which the later as-casts depend
            /// on.
            /// </summary>
            private static Guid ClsidClrStrongName = new Guid(0xB79B0ACD, 0xF5CD, 0x409B, 0xb5, 0xa5, 0xa1, 0x62, 0x44, 0x61, 0xb, 0x92);
            private static Guid IidClrStrongName = new Guid(0x9FD93CCF, 0x3280, 0x4391, 0xb3, 0xa9, 0x96, 0xe1, 0xcd, 0xe7, 0x7c, 0x8d);
            private static Guid ClsidClrMetaHost = new Guid(0x9280188D, 0xe8e, 0x4867, 0xb3, 0xc, 0x7f, 0xa8, 0x38, 0x84, 0xe8, 0xde);
            private static Guid IidClrMetaHost = new Guid(0xD332DB9E, 0xB9B3, 0x4125, 0x82, 0x7, 0xA1, 0x48, 0x84, 0xF5, 0x32, 0x16);

            private static Guid IidClrRuntimeInfo = new Guid(0xBD39D1D2, 0xBA2F, 0x486A, 0x89, 0xB0, 0xB4, 0xB0, 0xCB, 0x46, 0x68, 0x91);

            /// <summary>
            /// Creates the meta host object from mscoree.dll and returns an HRESULT, with the
            /// interface pointer written to instance.
            /// </summary>
            [DllImport("mscoree.dll", EntryPoint = "CLRCreateInstance")]
            private static extern int ClrCreateInstance(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

            #region Verification call

            /// <summary>
            /// Walks the hosting chain. CLRCreateInstance yields the meta host, GetRuntime yields
            /// runtime info for the current version, and GetInterface yields the strong-name
            /// interface, whose VerifyAssemblySignature gives the answer. A nonzero HRESULT or a
            /// null pointer at any step falls through to return false.
            /// </summary>
            private static bool VerifyAssemblyFile(string filePath)
            {
                StrongNameVerifier.ClrHostVerifier.IClrMetaHost metaHost = null;
                StrongNameVerifier.ClrHostVerifier.IClrRuntimeInfo runtimeInfo = null;
                StrongNameVerifier.ClrHostVerifier.IStrongNameVerifier strongName = null;

                try
                {
                    IntPtr pointer = IntPtr.Zero;
                    int hresult = ClrCreateInstance(ref ClsidClrMetaHost, ref IidClrMetaHost, ref pointer);
                    if (hresult == 0 && pointer != IntPtr.Zero)
                    {
                        // GetObjectForIUnknown takes its own reference for the wrapper, so the
                        // reference handed back by the creating call is released straight away;
                        // the same pattern repeats for each later pointer.
                        metaHost = Marshal.GetObjectForIUnknown(pointer) as StrongNameVerifier.ClrHostVerifier.IClrMetaHost;
                        Marshal.Release(pointer);

                        String version = System.Environment.Version.ToString();
                        // Drops the last version component to form the string GetRuntime expects;
                        // for example, 4.0.30319.42000 becomes v4.0.30319.
                        version = "v" + version.Substring(0, version.LastIndexOf('.'));

                        pointer = IntPtr.Zero;
                        hresult = metaHost.GetRuntime(version,
                            ref IidClrRuntimeInfo, out pointer);
                        if (hresult == 0 && pointer != IntPtr.Zero)
                        {
                            runtimeInfo = Marshal.GetObjectForIUnknown(pointer) as StrongNameVerifier.ClrHostVerifier.IClrRuntimeInfo;
                            Marshal.Release(pointer);

                            pointer = IntPtr.Zero;
                            hresult = runtimeInfo.GetInterface(ref ClsidClrStrongName,
                                ref IidClrStrongName, ref pointer);
                            if (hresult == 0 && pointer != IntPtr.Zero)
                            {
                                strongName = Marshal.GetObjectForIUnknown(pointer) as StrongNameVerifier.ClrHostVerifier.IStrongNameVerifier;
                                Marshal.Release(pointer);

                                byte wasVerified = 0;

                                // Passes 1 to force verification; success needs both a zero
                                // HRESULT and a nonzero wasVerified byte.
                                hresult = strongName.VerifyAssemblySignature(filePath, 1, ref wasVerified);

                                return hresult == 0 && wasVerified != 0;
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including the return inside the try, and releases the
                    // wrappers in reverse order of acquisition; a cast that produced null leaves
                    // nothing to release.
                    if (strongName != null)
                    {
                        Marshal.ReleaseComObject(strongName);
                        strongName = null;
                    }

                    if (runtimeInfo != null)
                    {
                        int released = Marshal.ReleaseComObject(runtimeInfo);
                        runtimeInfo = null;
                    }

                    if (metaHost != null)
                    {
                        int released = Marshal.ReleaseComObject(metaHost);
                        metaHost = null;
                    }
                }

                // Reached only when some step in the chain returned a nonzero HRESULT or a null
                // pointer.
                return false;
            }
            #endregion
        }
        #endregion
    }
}
