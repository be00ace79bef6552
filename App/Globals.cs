/*
 * Maps a fixed set of display texts and Windows service states to English, Dutch or French text,
 * chosen by the operating-system language read once when Localizer is first used. Every text comes
 * from the Strings table by numeric index, and a translation is found by comparing the incoming
 * string with the known source entries by value. Translate returns its input unchanged when
 * nothing matches, while TranslateStatus falls back to the status name in lower case. The
 * assembly-level AssemblyInfoAttribute only gives a string argument a place to sit.
 */
using MercatorApi;
using System;
using System.Reflection;
using System.ServiceProcess;

namespace App
{
    /// <summary>
    /// Can be placed on the assembly any number of times because AllowMultiple is true; the
    /// constructor keeps nothing, so the string passed in cannot be read back through this type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    // ReSharper disable once InconsistentNaming
    internal class AssemblyInfoAttribute : Attribute
    {
        // ReSharper disable once UnusedParameter.Local
        public AssemblyInfoAttribute(string str)
        {
        }
    }

    internal static class Localizer
    {
        /// <summary>
        /// Read once from Api.OsLanguage when the static class is first touched, and every later
        /// Translate and TranslateStatus call branches on this value; changing it at run time
        /// switches the language of all later lookups.
        /// </summary>
        internal static ApiLangues language = Api.OsLanguage();

        /// <summary>
        /// Callers pass a source entry, for example Localizer.Translate(Strings.Get(519)), and each
        /// language block compares the argument by value against the same eleven source entries
        /// (indices 1, 65 and so on up to 837). The first match returns that language's entry.
        /// Adding a new text means adding one comparison to every language block, or that language
        /// will show the untranslated source.
        /// </summary>
        internal static string Translate(string s)
        {
            if (language == ApiLangues.english)
            {
                if (s == Strings.Get(1))
                {
                    return Strings.Get(26);
                }

                if (s == Strings.Get(65))
                {
                    return Strings.Get(92);
                }

                if (s == Strings.Get(125))
                {
                    return Strings.Get(150);
                }

                if (s == Strings.Get(181))
                {
                    return Strings.Get(190);
                }

                if (s == Strings.Get(205))
                {
                    return Strings.Get(234);
                }

                if (s == Strings.Get(271))
                {
                    return Strings.Get(324);
                }

                if (s == Strings.Get(397))
                {
                    return Strings.Get(448);
                }

                if (s == Strings.Get(519))
                {
                    return Strings.Get(552);
                }

                if (s == Strings.Get(587))
                {
                    return Strings.Get(652);
                }

                if (s == Strings.Get(735))
                {
                    return Strings.Get(788);
                }

                if (s == Strings.Get(837))
                {
                    return Strings.Get(916);
                }

                // Any string that is none of the eleven source entries, including null, comes back
                // unchanged.
                return s;
            }

            if (language == ApiLangues.dutch)
            {
                // For this language, source entries 1 and 205 are returned as they are, so the
                // source text itself is what Dutch users see.
                if (s == Strings.Get(1))
                {
                    return Strings.Get(1);
                }

                if (s == Strings.Get(65))
                {
                    return Strings.Get(991);
                }

                if (s == Strings.Get(125))
                {
                    return Strings.Get(1026);
                }

                if (s == Strings.Get(181))
                {
                    return Strings.Get(1057);
                }

                if (s == Strings.Get(205))
                {
                    return Strings.Get(205);
                }

                if (s == Strings.Get(271))
                {
                    return Strings.Get(1076);
                }

                if (s == Strings.Get(397))
                {
                    return Strings.Get(1143);
                }

                if (s == Strings.Get(519))
                {
                    return Strings.Get(1204);
                }

                if (s == Strings.Get(587))
                {
                    return Strings.Get(1241);
                }

                if (s == Strings.Get(735))
                {
                    return Strings.Get(1332);
                }

                if (s == Strings.Get(837))
                {
                    return Strings.Get(1387);
                }

                return s;
            }

            if (language == ApiLangues.french)
            {
                if (s == Strings.Get(1))
                {
                    return Strings.Get(1466);
                }

                if (s == Strings.Get(65))
                {
                    return Strings.Get(1505);
                }

                if (s == Strings.Get(125))
                {
                    return Strings.Get(1534);
                }

                if (s == Strings.Get(181))
                {
                    return Strings.Get(1565);
                }

                if (s == Strings.Get(205))
                {
                    return Strings.Get(1580);
                }

                if (s == Strings.Get(271))
                {
                    return Strings.Get(1617);
                }

                if (s == Strings.Get(397))
                {
                    return Strings.Get(1698);
                }

                if (s == Strings.Get(519))
                {
                    return Strings.Get(1773);
                }

                if (s == Strings.Get(587))
                {
                    return Strings.Get(1810);
                }

                if (s == Strings.Get(735))
                {
                    return Strings.Get(1877);
                }

                if (s == Strings.Get(837))
                {
                    return Strings.Get(1932);
                }

                return s;
            }

            // An operating-system language other than English, Dutch or French also gets the input
            // back unchanged.
            return s;
        }

        /// <summary>
        /// Only Paused, Running, Stopped, StartPending and StopPending have their own entry in each
        /// table. ContinuePending and PausePending fall through to the enum name in lower case.
        /// </summary>
        internal static string TranslateStatus(ServiceControllerStatus s)
        {
            if (language == ApiLangues.english)
            {
                if (s == ServiceControllerStatus.Paused)
                {
                    return Strings.Get(2005);
                }

                if (s == ServiceControllerStatus.Running)
                {
                    return Strings.Get(2022);
                }

                if (s == ServiceControllerStatus.Stopped)
                {
                    return Strings.Get(2037);
                }

                if (s == ServiceControllerStatus.StartPending)
                {
                    return Strings.Get(2050);
                }

                if (s == ServiceControllerStatus.StopPending)
                {
                    return Strings.Get(2097);
                }

                // Example: ServiceControllerStatus.PausePending is not matched above, so it
                // becomes "PausePending".ToLower(), which gives "pausepending".
                return s.ToString().ToLower();

            }

            if (language == ApiLangues.dutch)
            {
                if (s == ServiceControllerStatus.Paused)
                {
                    return Strings.Get(2134);
                }

                if (s == ServiceControllerStatus.Running)
                {
                    return Strings.Get(2153);
                }

                if (s == ServiceControllerStatus.Stopped)
                {
                    return Strings.Get(2172);
                }

                if (s == ServiceControllerStatus.StartPending)
                {
                    return Strings.Get(2187);
                }

                if (s == ServiceControllerStatus.StopPending)
                {
                    return Strings.Get(2228);
                }

                return s.ToString().ToLower();
            }

            if (language == ApiLangues.french)
            {
                if (s == ServiceControllerStatus.Paused)
                {
                    return Strings.Get(2267);
                }

                if (s == ServiceControllerStatus.Running)
                {
                    return Strings.Get(2288);
                }

                if (s == ServiceControllerStatus.Stopped)
                {
                    return Strings.Get(2307);
                }

                if (s == ServiceControllerStatus.StartPending)
                {
                    return Strings.Get(2328);
                }

                if (s == ServiceControllerStatus.StopPending)
                {
                    return Strings.Get(2361);
                }

                return s.ToString().ToLower();
            }

            // Unlike Translate, which returns its input for an unknown language, an unknown
            // language here gets its own fourth table of five entries and does not fall back to
            // the enum name.
            if (s == ServiceControllerStatus.Paused)
            {
                return Strings.Get(2400);
            }

            if (s == ServiceControllerStatus.Running)
            {
                return Strings.Get(2413);
            }

            if (s == ServiceControllerStatus.Stopped)
            {
                return Strings.Get(2428);
            }

            if (s == ServiceControllerStatus.StartPending)
            {
                return Strings.Get(2443);
            }

            if (s == ServiceControllerStatus.StopPending)
            {
                return Strings.Get(2470);
            }

            return s.ToString().ToLower();
        }
    }

}
