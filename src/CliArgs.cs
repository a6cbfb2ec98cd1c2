using System;
using System.Collections.Generic;
using System.Linq;

namespace DW2WIN
{
    /// <summary>
    /// Result of walking a console argument list once (see <see cref="CliArgs.Parse"/>).
    /// Values and booleans only.
    /// </summary>
    internal sealed class ParsedCliArgs
    {
        public bool Init { get; set; }
        public bool Nopause { get; set; }
        public bool Force { get; set; }
        public bool Check { get; set; }
        /// <summary>
        /// Set whenever the option appeared, even with an empty value such as "-r=".
        /// </summary>
        public bool RunconfigSpecified { get; set; }
        public bool CustomerSpecified { get; set; }
        public bool PasswordSpecified { get; set; }

        /// <summary>
        /// <c>true</c> when the admin supplied either <c>-c</c> or <c>-p</c> explicitly.
        /// </summary>
        public bool HasCommandlineCredentials => CustomerSpecified || PasswordSpecified;
        public string Group { get; set; } = "";
        public string Archive { get; set; } = "";
        public string Configurations { get; set; } = "";
        public string ConfigurationPattern { get; set; } = "";
        public string Runconfig { get; set; } = "";
        public string IefDateiname { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Password { get; set; } = "";
        public string Error { get; set; } = "";
        public List<string> Remainder { get; } = new List<string>();

        /// <summary>
        /// The DocuWare document id (<c>DWDOCID</c>) set by the
        /// <c>-d, --dwdocid &lt;id&gt;</c> flag. Empty when not set.
        /// </summary>
        public string DwDocId { get; set; } = "";
    }

    /// <summary>
    /// The option set is declared ONCE in <see cref="Specs"/>. The parser
    /// (<see cref="Parse"/>), option recognition (<see cref="TryConsume"/>) and
    /// the argv-merge (<see cref="MergeWithDefaults"/>) all read that table, so
    /// adding an option is a one-row change (plus its <see cref="AppOption"/>
    /// member and its reads).
    ///
    /// Accepted forms:
    /// - letter case: <c>-RUnconfig</c> and <c>-IEFdateiname</c> are accepted;
    /// - separator: <c>-g abc</c>, <c>--group abc</c> and <c>-g=abc</c> all
    ///   work with one or two dashes.
    /// Sticking the value to the flag (<c>-gabc</c>) is not supported —
    /// that would turn every ordinary "-x" file name value into an unknown flag.
    /// </summary>
    internal static class CliArgs
    {
        /// <summary>One CLI option: its enum id, its two spellings and whether it takes a value.</summary>
        private sealed class OptionSpec
        {
            public AppOption Id { get; init; }
            public string LongName { get; init; } = "";
            public char ShortName { get; init; }
            public bool TakesValue { get; init; }
        }

        // Long name is the documented one. The short name is the Unix
        // one-letter abbreviation and accepts the same value forms.
        private static readonly OptionSpec[] Specs =
        {
            new OptionSpec { Id = AppOption.Nopause,             LongName = "nopause",             ShortName = 'n', TakesValue = false },
            new OptionSpec { Id = AppOption.Force,               LongName = "force",               ShortName = 'f', TakesValue = false },
            new OptionSpec { Id = AppOption.Check,               LongName = "check",               ShortName = 'k', TakesValue = false },
            new OptionSpec { Id = AppOption.Group,               LongName = "group",               ShortName = 'g', TakesValue = true },
            new OptionSpec { Id = AppOption.Archive,             LongName = "archive",             ShortName = 'a', TakesValue = true },
            new OptionSpec { Id = AppOption.Configurations,      LongName = "configurations",      ShortName = 's', TakesValue = true },
            new OptionSpec { Id = AppOption.ConfigurationPattern, LongName = "configurationPattern", ShortName = 'x', TakesValue = true },
            new OptionSpec { Id = AppOption.Runconfig,           LongName = "runconfig",           ShortName = 'r', TakesValue = true },
            new OptionSpec { Id = AppOption.IefDateiname,        LongName = "iefdateiname",        ShortName = 'i', TakesValue = true },
            new OptionSpec { Id = AppOption.Customer,            LongName = "customer",            ShortName = 'c', TakesValue = true },
            new OptionSpec { Id = AppOption.Password,            LongName = "password",            ShortName = 'p', TakesValue = true },
            new OptionSpec { Id = AppOption.DwDocId,             LongName = "dwdocid",             ShortName = 'd', TakesValue = true },
        };

        /// <summary>
        /// If <c>args[index]</c> is a known option, consumes it (and its value,
        /// if it takes one) and advances <paramref name="index"/> past the value.
        ///
        /// A value token is any token that does not start with '-', so a quoted
        /// path is taken as the value. A value-taking option with no value
        /// available (last argument, or followed by another option) is reported
        /// through <paramref name="error"/> rather than eating the next option
        /// as its value.
        /// </summary>
        public static bool TryConsume(string[] args, ref int index, out AppOption option, out string value, out string error)
        {
            // Placeholder only; when false is returned, option and value carry no meaning.
            option = AppOption.Nopause;
            value = "";
            error = "";

            if (args == null || index < 0 || index >= args.Length)
            {
                return false;
            }

            // Tokens are trimmed before matching, so " -g" is still an option.
            string candidate = (args[index] ?? "").Trim();
            // A lone "-" is never an option.
            if (candidate.Length < 2 || candidate[0] != '-')
            {
                return false;
            }

            OptionSpec? spec;
            string? attachedValue;

            if (candidate.StartsWith("--", StringComparison.Ordinal))
            {
                string body = candidate.Substring(2);
                // "---x" is not an option either and stays a plain token.
                if (string.IsNullOrWhiteSpace(body) || body[0] == '-')
                {
                    return false;   // a bare "--" is a file name, not an option
                }

                // Splits at the first '=' only: "--group=a=b" gives the value "a=b", and
                // "--group=" gives an empty value with no error.
                SplitNameAndValue(body, out string name, out attachedValue);
                if (!TryFindLong(name, out spec))
                {
                    return false;
                }
            }
            else
            {
                // Exactly "-g": the value, if any, is the next token.
                if (candidate.Length == 2)
                {
                    if (!TryFindShort(candidate[1], out spec))
                    {
                        return false;
                    }
                    attachedValue = null;
                }
                else if (candidate.Length >= 4 && candidate[2] == '=')
                {
                    if (!TryFindShort(candidate[1], out spec))
                    {
                        return false;
                    }
                    attachedValue = candidate.Substring(3);
                }
                else
                {
                    return false;   // "-Q123", "-d:\tmp" are file names
                }
            }

            option = spec!.Id;

            // A flag written with a value ("-n=x") is accepted; the value is ignored later.
            if (!spec.TakesValue)
            {
                value = attachedValue ?? "";
                return true;
            }

            if (attachedValue != null)
            {
                value = attachedValue;
                return true;
            }

            // Returns true with error set, so the caller sees a malformed option rather than a
            // plain token; index is not advanced.
            if (index + 1 >= args.Length)
            {
                error = Display(spec) + " requires a value";
                return true;
            }

            string next = (args[index + 1] ?? "").Trim();
            // A value starting with '-' can only be given attached, e.g. "-g=-x".
            if (next.StartsWith("-", StringComparison.Ordinal))
            {
                error = Display(spec) + " requires a value";
                return true;
            }

            index += 1;
            value = next;
            return true;
        }

        /// <summary>
        /// True if <paramref name="args"/> already carries <paramref name="wanted"/>,
        /// in any written form. Existing tokens are matched by their *option* — never
        /// by raw text. Bare tokens that are not options are ignored.
        /// </summary>
        public static bool HasFlag(string[] args, AppOption wanted)
        {
            if (args == null)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                // Probe on a copy, so only a consumed value is skipped and the loop's own
                // increment still applies.
                int probe = i;
                if (!TryConsume(args, ref probe, out AppOption id, out _, out _))
                {
                    continue;
                }

                if (id == wanted)
                {
                    return true;
                }

                // Jump past the option's value so a value token is never tested as an option.
                i = probe;
            }

            return false;
        }

        /// <summary>
        /// True if <paramref name="arg"/> is one of the parameterless SETUP
        /// verbs (INSTALL-SERVICE / -TASK / UNINSTALL / START / STOP / STATUS / HELP).
        /// These are written bare, not with an option dash, so they are matched
        /// by name rather than through <see cref="TryConsume"/>.
        /// </summary>
        public static bool IsSetupCommand(string arg)
        {
            // Compared case-insensitively; null counts as no verb.
            switch ((arg ?? "").ToUpperInvariant())
            {
                case "INSTALL-SERVICE":
                case "INSTALL-TASK":
                case "UNINSTALL":
                case "START":
                case "STOP":
                case "STATUS":
                case "HELP":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the first setup verb found after the first non-blank token of
        /// <paramref name="args"/>, or null if there is none. When the first token
        /// is HELP, any verb after it is accepted and null is returned.
        /// A null or empty array returns null.
        /// </summary>
        public static string FindMisplacedSetupCommand(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            bool sawFirstToken = false;
            bool firstTokenWasHelp = false;
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                string candidate = token.Trim();
                // The first non-blank token is never reported, even if it is a verb.
                if (!sawFirstToken)
                {
                    firstTokenWasHelp = candidate.Equals("HELP", StringComparison.OrdinalIgnoreCase);
                    sawFirstToken = true;
                    continue;
                }

                // Returned trimmed, in the case it was written.
                if (IsSetupCommand(candidate) && !firstTokenWasHelp)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Non-blank tokens of <paramref name="args"/> are kept (trimmed); each option of
        /// <paramref name="defaults"/> not already present is appended with its value verbatim.
        /// Default tokens that are not options are skipped.
        /// </summary>
        public static string[] MergeWithDefaults(string[] args, IEnumerable<string> defaults)
        {
            List<string> argv = new List<string>();

            if (args != null)
            {
                foreach (string? s in args)
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        // Blank tokens are dropped and the rest trimmed, so the result can be
                        // shorter than args.
                        argv.Add(s.Trim());
                    }
                }
            }

            if (defaults == null)
            {
                return argv.ToArray();
            }

            string[] defaultTokens = defaults
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .Select(token => token.Trim())
                .ToArray();

            // Options already present, by id — so "-K" blocks a "-k" default
            // and "-D" blocks "-d", in any spelling.
            HashSet<AppOption> present = CollectOptions(argv.ToArray());

            for (int i = 0; i < defaultTokens.Length; i++)
            {
                int probe = i;
                if (!TryConsume(defaultTokens, ref probe, out AppOption id, out _, out _))
                {
                    continue;
                }

                // Add also records defaults, so an option repeated in the defaults is copied only
                // once, first copy wins.
                if (!present.Add(id))
                {
                    i = probe;       // already on the launch line — keep the admin's
                    continue;
                }

                // For a default whose value is missing, probe equals i and only the bare flag is
                // copied.
                for (int j = i; j <= probe; j++)   // copy the option and its value verbatim
                {
                    argv.Add(defaultTokens[j]);
                }

                i = probe;
            }

            return argv.ToArray();
        }

        private static HashSet<AppOption> CollectOptions(string[] args)
        {
            HashSet<AppOption> set = new HashSet<AppOption>();

            for (int i = 0; i < args.Length; i++)
            {
                int probe = i;
                // Errors are ignored here: an option with a missing value still counts as present.
                if (TryConsume(args, ref probe, out AppOption id, out _, out _))
                {
                    set.Add(id);
                    i = probe;
                }
            }

            return set;
        }

        /// <summary>
        /// Walks <paramref name="args"/> once: INIT plus the typed options listed
        /// on <see cref="ParsedCliArgs"/>, then every other non-blank token in <see cref="ParsedCliArgs.Remainder"/>.
        /// Returns on the first malformed option (missing value) with <see cref="ParsedCliArgs.Error"/> set.
        ///
        /// The loop cannot stall: a recognised option needs a value or takes none,
        /// and a misspelled "-..." form simply falls through to Remainder. When
        /// <see cref="ParsedCliArgs.Error"/> is non-empty the remainder list is a
        /// prefix of the accepted tokens — callers should not rely on it.
        /// </summary>
        public static ParsedCliArgs Parse(string[] args)
        {
            ParsedCliArgs parsed = new ParsedCliArgs();
            if (args == null || args.Length == 0)
            {
                return parsed;
            }

            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                // INIT is a bare word matched case-insensitively, not an option, and takes no
                // value.
                if (token.Equals("INIT", StringComparison.OrdinalIgnoreCase))
                {
                    parsed.Init = true;
                    continue;
                }

                // May advance i past the option's value token.
                if (!TryConsume(args, ref i, out AppOption id, out string value, out string error))
                {
                    parsed.Remainder.Add(token.Trim());
                    continue;
                }

                // Parsing stops at the first missing value; later tokens are not examined.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    parsed.Error = error;
                    return parsed;
                }

                // A repeated option overwrites the earlier one, so the last occurrence wins.
                Apply(parsed, id, value);
            }

            return parsed;
        }

        private static void Apply(ParsedCliArgs parsed, AppOption option, string value)
        {
            // Values are trimmed; the three flag options ignore the value.
            string v = (value ?? "").Trim();

            switch (option)
            {
                case AppOption.Nopause:
                    parsed.Nopause = true;
                    break;

                case AppOption.Force:
                    parsed.Force = true;
                    break;

                case AppOption.Check:
                    parsed.Check = true;
                    break;

                case AppOption.Group:
                    parsed.Group = v;
                    break;

                case AppOption.Archive:
                    parsed.Archive = v;
                    break;

                case AppOption.Configurations:
                    parsed.Configurations = v;
                    break;

                case AppOption.ConfigurationPattern:
                    parsed.ConfigurationPattern = v;
                    break;

                case AppOption.Runconfig:
                    parsed.Runconfig = v;
                    parsed.RunconfigSpecified = true;
                    break;

                case AppOption.IefDateiname:
                    parsed.IefDateiname = v;
                    break;

                case AppOption.Customer:
                    parsed.Customer = v;
                    parsed.CustomerSpecified = true;
                    break;

                case AppOption.Password:
                    parsed.Password = v;
                    parsed.PasswordSpecified = true;
                    break;

                case AppOption.DwDocId:
                    parsed.DwDocId = v;
                    break;
            }
        }

        private static void SplitNameAndValue(string body, out string name, out string? attached)
        {
            // First '=' only, so the value itself may contain '='.
            int eq = body.IndexOf('=');
            if (eq < 0)
            {
                name = body;
                attached = null;
            }
            else
            {
                name = body.Substring(0, eq);
                attached = body.Substring(eq + 1);
            }
        }

        private static bool TryFindLong(string name, out OptionSpec spec)
        {
            foreach (OptionSpec candidate in Specs)
            {
                // Case-insensitive; the first match in Specs order wins, so long names must stay
                // distinct.
                if (candidate.LongName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    spec = candidate;
                    return true;
                }
            }

            spec = null!;
            return false;
        }

        private static bool TryFindShort(char name, out OptionSpec spec)
        {
            // Compared on the folded form so "-D" and "-d" are the same option.
            char wanted = char.ToLowerInvariant(name);
            foreach (OptionSpec candidate in Specs)
            {
                if (char.ToLowerInvariant(candidate.ShortName) == wanted)
                {
                    spec = candidate;
                    return true;
                }
            }

            spec = null!;
            return false;
        }

        /// <summary>How an option reads back as "-f, --force" — for error messages.</summary>
        private static string Display(OptionSpec spec)
        {
            // e.g. "-g, --group".
            return "-" + spec.ShortName + ", --" + spec.LongName;
        }
    }
}
