/*
 * Declares COM interop types for an external document object, bound by GUID through
 * TypeIdentifier. Create takes a file path, defaulting to empty. OCR takes a MiLANGUAGES value,
 * defaulting to miLANG_SYSDEFAULT, plus orientation and straightening flags that default to true.
 * Images exposes the pages, and Close defaults to discarding changes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MODI
{
    [ComImport]
    [TypeIdentifier]
    [Guid("D4073843-A58A-469A-A8E2-CFF3FF77EE4E")]
    public interface IDocument
    {
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Close([In] bool SaveChanges = false);

        [DispId(5)]
        Images Images
        {
            [DispId(5)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Create([In] [MarshalAs(UnmanagedType.BStr)] string FileOpen = "");

        [DispId(10)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void OCR([In] MiLANGUAGES LangId = MiLANGUAGES.miLANG_SYSDEFAULT, [In] bool OCROrientImage = true, [In] bool OCRStraightenImage = true);
    }

    [TypeIdentifier("a5ededf4-2bbc-45f3-822b-e60c278a1a79", "MODI.MiLANGUAGES")]
    public enum MiLANGUAGES
    {
        miLANG_CHINESE_SIMPLIFIED = 0x804,
        miLANG_CHINESE_TRADITIONAL = 0x404,
        miLANG_CZECH = 5,
        miLANG_DANISH = 6,
        miLANG_DUTCH = 0x13,
        miLANG_ENGLISH = 9,
        miLANG_FINNISH = 0xB,
        miLANG_FRENCH = 0xC,
        miLANG_GERMAN = 7,
        miLANG_GREEK = 8,
        miLANG_HUNGARIAN = 0xE,
        miLANG_ITALIAN = 0x10,
        miLANG_JAPANESE = 0x11,
        miLANG_KOREAN = 0x12,
        miLANG_NORWEGIAN = 0x14,
        miLANG_POLISH = 0x15,
        miLANG_PORTUGUESE = 0x16,
        miLANG_RUSSIAN = 0x19,
        miLANG_SPANISH = 0xA,
        miLANG_SWEDISH = 0x1D,
        miLANG_TURKISH = 0x1F,
        miLANG_SYSDEFAULT = 0x800
    }
}
