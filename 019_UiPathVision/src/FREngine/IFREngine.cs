/*
 * Declares COM interop types for an external recognition engine, matched by GUID through
 * TypeIdentifier so that no interop assembly has to be referenced. The members are
 * runtime-implemented calls with fixed DispIds, and parameters and results cross as interface
 * pointers, BSTRs, VARIANTs or byte SAFEARRAYs. IFileWriter and IReadStream are IUnknown-based
 * interfaces handed to ExportToMemory and AddImageFileFromStream, so a caller-side implementation
 * receives or supplies the raw bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FREngine
{
    [TypeIdentifier("11000000-0000-1056-976E-008048D53AE3", "FREngine.FileExportFormatEnum")]
    public enum FileExportFormatEnum
    {
        FEF_RTF,
        FEF_HTMLVersion10Defaults,
        FEF_HTMLUnicodeDefaults,
        FEF_XLS,
        FEF_PDF,
        FEF_TextVersion10Defaults,
        FEF_TextUnicodeDefaults,
        FEF_XML,
        FEF_DOCX,
        FEF_XLSX,
        FEF_PPTX,
        FEF_ALTO,
        FEF_EPUB,
        FEF_FB2,
        FEF_ODT,
        FEF_XPS
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("11001080-0000-1056-976E-008048D53AE3")]
    public interface IFRDocument
    {
        /// <summary>
        /// DispIds and marshalling attributes must match the COM type library. Changing them breaks
        /// the binding at run time, not at compile time.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)]
        void Process([In, Optional, MarshalAs(UnmanagedType.Interface)] DocumentProcessingParams DocumentProcessingParams);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(41)]
        void AddImageFileFromStream([In, MarshalAs(UnmanagedType.Interface)] IReadStream Stream, [In, Optional, MarshalAs(UnmanagedType.Interface)] IImagePasswordCallback Callback, [In, Optional, MarshalAs(UnmanagedType.Interface)] PrepareImageMode PrepareMode, [In, Optional, MarshalAs(UnmanagedType.Interface)] IntsCollection PageIndices, [In, MarshalAs(UnmanagedType.BStr)] string FileName = "0");
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(42)]
        void ExportToMemory([In, MarshalAs(UnmanagedType.Interface)] IFileWriter FileWriter, [In] FileExportFormatEnum Format, [In, MarshalAs(UnmanagedType.IUnknown)] object ExportParams);
    }

    [ComImport]
    [Guid("11001000-0000-1056-976E-008048D53AE3")]
    [TypeIdentifier]
    public interface IEngine
    {
        [DispId(10)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        DocumentProcessingParams CreateDocumentProcessingParams();

        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        PageProcessingParams CreatePageProcessingParams();

        [DispId(42)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        XMLExportParams CreateXMLExportParams();

        [DispId(52)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FRDocument CreateFRDocument();

        [DispId(119)]
        PredefinedLanguages AvailablePredefinedLanguages
        {
            [DispId(119)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("110010FF-0000-1056-976E-008048D53AE3")]
    [TypeIdentifier]
    public interface IEnumerator
    {
        [DispId(1)]
        object Current
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        bool MoveNext();
    }

    [ComImport]
    [Guid("110010EC-0000-1056-976E-008048D53AE3")] 
    [TypeIdentifier]
    public interface IEngineLoader
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Engine GetEngineObject([In, MarshalAs(UnmanagedType.BStr)] string ProjectId = "0");
    }

    [ComImport]
    [Guid("1100112F-0000-1056-976E-008048D53AE3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IFileWriter
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Open([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, Out] ref int BufferSize);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Write([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] Data);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Close();
    }

    [ComImport]
    [Guid("1100112D-0000-1056-976E-008048D53AE3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IReadStream
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int Read([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] out byte[] Data, [In] int Count);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Close();
    }
}
