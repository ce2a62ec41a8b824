/*
 * Wraps a COM spell checker behind a small managed class. TryCreate resolves and creates the
 * factory from its class id, checks that the language tag is supported and wraps the checker it
 * returns. FindErrors runs Check on a string and walks the returned error enumerator into (Start,
 * Length) pairs. Dispose releases the COM checker. Any failure on these paths gives null or an
 * empty or partial list instead of an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ICQReborn;

internal sealed class SpellCheckerService : IDisposable
{
    [ComImport]
    [Guid("803E3BD4-2828-4410-8290-418D1D73C762")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>
        /// With PreserveSig the HRESULT comes back as the int result instead of being thrown, so
        /// Next's 0 marks a delivered item.
        /// </summary>
        [PreserveSig]
        int Next([MarshalAs(UnmanagedType.Interface)] out ISpellingError? value);
    }

    [ComImport]
    [Guid("B6AC8AC0-9BB0-4F4A-91B7-84B7CA45F7F2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        [PreserveSig]
        int get_LanguageTag([MarshalAs(UnmanagedType.LPWStr)] out string value);
        
        [PreserveSig]
        int Check(
            [MarshalAs(UnmanagedType.LPWStr)] string text,
            [MarshalAs(UnmanagedType.Interface)] out IEnumSpellingError? value);
    }

    [ComImport]
    [Guid("8E018A9D-2415-4677-BF08-794EA61F94BB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        [PreserveSig]
        int get_SupportedLanguages(
            [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IEnumString? value);

        [PreserveSig]
        int IsSupported(
            [MarshalAs(UnmanagedType.LPWStr)] string languageTag,
            [MarshalAs(UnmanagedType.Bool)] out bool value);

        [PreserveSig]
        int CreateSpellChecker(
            [MarshalAs(UnmanagedType.LPWStr)] string languageTag,
            [MarshalAs(UnmanagedType.Interface)] out ISpellChecker? value);
    }

    [ComImport]
    [Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        [PreserveSig]
        int get_StartIndex(out uint value);
        [PreserveSig]
        int get_Length(out uint value);
        [PreserveSig]
        int get_CorrectiveAction(out int value);
        [PreserveSig]
        int get_Replacement([MarshalAs(UnmanagedType.LPWStr)] out string value);
    }

    /// <summary>
    /// Class id used by TryCreate to resolve the factory type through COM.
    /// </summary>
    private static readonly Guid ClsidFactory = new("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");
    private readonly ISpellChecker _checker;

    private SpellCheckerService(ISpellChecker checker)
    {
        _checker = checker;
    }

    /// <summary>
    /// Returns null when the class cannot be resolved or created, the language is not supported, no
    /// checker comes back, or any call throws; callers must treat null as "no spell checking".
    /// </summary>
    public static SpellCheckerService? TryCreate(string languageTag = "en-US")
    {
        try
        {
            Type? factoryType = Type.GetTypeFromCLSID(ClsidFactory, throwOnError: false);
            if (factoryType is null) return null;

            ISpellCheckerFactory factory = (ISpellCheckerFactory)Activator.CreateInstance(factoryType)!;
            // Only the out value decides here; unless the factory sets supported to true, the
            // method returns null.
            factory.IsSupported(languageTag, out bool supported);
            if (!supported) return null;

            factory.CreateSpellChecker(languageTag, out ISpellChecker? checker);
            return checker is null ? null : new SpellCheckerService(checker);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each pair is an index and length into text as the checker reports them; an error at index 4
    /// with length 3 becomes (4, 3).
    /// </summary>
    public IReadOnlyList<(int Start, int Length)> FindErrors(string text)
    {
        var errors = new List<(int Start, int Length)>();
        try
        {
            _checker.Check(text, out IEnumSpellingError? enumerator);
            if (enumerator is null) return errors;

            // The loop ends at the first non-zero result from Next or a null error; an exception
            // part way through leaves the pairs gathered so far.
            while (enumerator.Next(out ISpellingError? error) == 0 && error != null)
            {
                error.get_StartIndex(out uint start);
                error.get_Length(out uint length);
                // Zero-length errors are dropped, so every returned span covers at least one
                // character.
                if (length > 0)
                    errors.Add(((int)start, (int)length));
            }
        }
        catch { }
        return errors;
    }

    public void Dispose()
    {
        // Releases this wrapper's reference to the COM checker and ignores any failure; the
        // checker must not be used after Dispose.
        try { Marshal.ReleaseComObject(_checker); } catch { }
    }
}
