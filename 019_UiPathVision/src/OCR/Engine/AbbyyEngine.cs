/*
 * OCR engine that runs FineReader Engine through a COM in-process loader and fills the shared
 * Output with text, and optionally with line boxes. Initialize creates the engine object only
 * after base initialization succeeds. Recognize writes WorkingImage as PNG into a memory stream
 * the engine reads, processes it with the configured language, and exports either XML, parsed into
 * one TextInfo per line, or plain Unicode text. Each stage returns its own failure code instead of
 * throwing. GetLanguages and IsAvailable create their own loader rather than using the initialized
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using FREngine;
using System.Diagnostics;
using System.Xml.Linq;
using System.Drawing;
using System.IO;
using System.Text;

namespace UiPath.Vision.OCR.Engine
{
    internal class AbbyyEngine : OnPremiseEngine
    {
        private const string ABBY_DEV_SERIAL = "<ABBYY_ENGINE_SERIAL>";

        /// <summary>
        /// Adapts MemoryStream to the engine's IReadStream, whose Read hands back a newly allocated
        /// buffer of the requested size along with the count actually read.
        /// </summary>
        private class AbbyyReadStream : MemoryStream, IReadStream
        {
            public int Read(out byte[] data, int count)
            {
                data = new byte[count];
                return Read(data, 0, count);
            }
        }

        /// <summary>
        /// Collects exported bytes in memory; Open does nothing, so exports land only in this
        /// stream's buffer.
        /// </summary>
        private class AbbyyWriteStream : MemoryStream, IFileWriter
        {
            public void Open(string FileName, ref int BufferSize)
            {
            }

            public void Write(byte[] data)
            {
                Write(data, 0, data.Length);
            }
        }

        private IEngine _engine;

        protected override OCRResultCode Initialize()
        {
            var resultCode = base.Initialize();

            if (!OCRResultCode.Success.Equals(resultCode))
            {
                return resultCode;
            }

            try
            {
                var loaderType = Type.GetTypeFromCLSID(new Guid("110020D2-0000-1056-976E-008048D53AE3"));
                var loaderie = (InprocLoader) Activator.CreateInstance(loaderType);
                // The engine object is kept for Recognize. A null result maps to
                // AbbyyEngineLoaderFailure, and so does any exception while loading.
                _engine = loaderie.GetEngineObject(ABBY_DEV_SERIAL);

                resultCode = (_engine != null)
                    ? OCRResultCode.Success
                    : OCRResultCode.AbbyyEngineLoaderFailure;
            }
            catch (Exception ex) 
            {
                Trace.TraceError("Error loading Abbyy engine {0}", ex.ToString());
                resultCode = OCRResultCode.AbbyyEngineLoaderFailure;
            }
            
            return resultCode;
        }

        protected override OCRResultCode Release()
        {
            _engine = null;
            return base.Release();
        }
        
        protected override OCRResultCode Recognize()
        {
            IFRDocument document = null;
            DocumentProcessingParams documentProcessingParams = null;

            try
            {
                document = _engine.CreateFRDocument();

                using (var ms = new AbbyyReadStream())
                {
                    WorkingImage.Save(ms, ImageFormat.Png);

                    // Rewinds so the engine reads the PNG from its first byte; after Save the
                    // position sits at the end of the data.
                    ms.Seek(0, SeekOrigin.Begin);
                    document.AddImageFileFromStream(ms, null, null, null, "0");
                }

                var pageProcessingParams = _engine.CreatePageProcessingParams();

                if (!string.IsNullOrEmpty(Options.Language))
                {
                    // The language is set only when one is given; otherwise the page processing
                    // parameters keep their defaults.
                    pageProcessingParams.RecognizerParams.SetPredefinedTextLanguage(Options.Language);
                }

                documentProcessingParams = _engine.CreateDocumentProcessingParams();
                documentProcessingParams.PageProcessingParams = pageProcessingParams;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error initializing Abbyy engine {0}", ex.ToString());
                // Any failure while creating the document, adding the image or building the
                // parameters returns AbbyyEngineObjectProcessingFailure.
                return OCRResultCode.AbbyyEngineObjectProcessingFailure;
            }

            try
            {
                document.Process(documentProcessingParams);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error running Abbyy engine {0}", ex.ToString());
                return OCRResultCode.AbbyyEngineProcessFailure;
            }

            try
            {
                using (var stream = new AbbyyWriteStream())
                {
                    // With ExtractWords, the XML export is parsed for line boxes and text.
                    // Otherwise the Unicode text export is decoded as UTF-8 straight into
                    // Output.Text, and TextInfo is left untouched.
                    if (Options.ExtractWords)
                    {
                        var xmlParams = _engine.CreateXMLExportParams();
                        document.ExportToMemory(stream, FileExportFormatEnum.FEF_XML, xmlParams);

                        using (var ms = new MemoryStream(stream.ToArray()))
                        {
                            ReadTextInfo(XDocument.Load(ms));
                        }
                    }
                    else
                    {
                        document.ExportToMemory(stream, FileExportFormatEnum.FEF_TextUnicodeDefaults, null);
                        Output.Text = Encoding.UTF8.GetString(stream.ToArray());
                    }
                }

                return OCRResultCode.Success;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error processing Abbyy OCR result {0}", ex.ToString());
                // Export or parse errors end as AbbyyEngineReadXMLFailure, including a line in
                // ReadTextInfo that lacks a coordinate attribute or has a non-numeric one.
                return OCRResultCode.AbbyyEngineReadXMLFailure;
            }
        }
        
        public override string[] GetLanguages()
        {
            // Returns an empty array when the COM loader cannot be created, and also when any step
            // of reading the languages throws.
            if (!IsAvailable())
            {
                return new string[] { };
            }

            try
            {
                var langs = new List<string>();

                var type = Type.GetTypeFromCLSID(new Guid("110020D2-0000-1056-976E-008048D53AE3"));
                var loaderie = (InprocLoader) Activator.CreateInstance(type);
                IEngine engine = loaderie.GetEngineObject(ABBY_DEV_SERIAL);

                var languages = engine.AvailablePredefinedLanguages;
                foreach (PredefinedLanguage lang in languages)
                {
                    langs.Add(lang.ExternalName);
                }

                return langs.ToArray();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Abbyy languages not found: {0}", ex.ToString());
                return new string[] { };
            }
        }

        public override bool IsAvailable()
        {
            try
            {
                var loaderType = Type.GetTypeFromCLSID(new Guid("110020D2-0000-1056-976E-008048D53AE3"));
                var inprocLoader = (InprocLoader) Activator.CreateInstance(loaderType);
                // Available only means the COM class could be instantiated; no engine object is
                // requested here.
                return inprocLoader != null;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error initializing Abbyy engine {0}", ex.ToString());
                return false;
            }
        }

        private void ReadTextInfo(XDocument xdoc)
        {
            // Selects every element whose local name is "line", in any namespace, and reads its l,
            // t, r and b attributes as the left, top, right and bottom edges. The query runs
            // lazily, inside the loop below.
            var rects = from line in xdoc.Descendants()
                where line.Name.LocalName == "line"
                select new
                {
                    Region =
                        Rectangle.FromLTRB(
                            int.Parse(line.Attribute("l").Value),
                            int.Parse(line.Attribute("t").Value),
                            int.Parse(line.Attribute("r").Value),
                            int.Parse(line.Attribute("b").Value)),
                    Text = line.Value
                };

            var sb = new StringBuilder();
            foreach (var rect in rects)
            {
                // This engine does not report words. However, it reports lines with all the words informations.
                // Even though it is possible to split the line into words, the engine reports a different text 
                // for the line and its words. For example, for line "A0000", it reports "aoooo" for the line 
                // and "a0000" for the words.

                if (Output.TextInfo.Count > 0)
                {
                    // A newline goes before every line except while TextInfo is still empty, so
                    // two lines "Hello" and "World" give "Hello", a newline, then "World".
                    sb.Append(Environment.NewLine);
                }

                Output.TextInfo.Add(new TextInfo(rect.Text, rect.Region));
                sb.Append(rect.Text);
            }

            Output.Text = sb.ToString();
        }
    }
}
