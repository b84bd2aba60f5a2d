/*
 * On-premise engine that reports itself unavailable. Its initialize, release and recognize steps
 * all throw NotSupportedException, so it cannot complete an OCR pass.
 */
using System;

namespace UiPath.Vision.OCR.Engine
{
    class NuanceEngine : OnPremiseEngine
    {
        protected override OCRResultCode Initialize()
        {
            throw new NotSupportedException();
        }

        protected override OCRResultCode Release()
        {
            throw new NotSupportedException();
        }

        protected override OCRResultCode Recognize()
        {
            throw new NotSupportedException();
        }

        public override bool IsAvailable()
        {
            return false;
        }
    }
}
