/*
 * Base for local engines: unavailable, with an empty language list, unless a subclass overrides
 * these.
 */
namespace UiPath.Vision.OCR.Engine
{
    abstract class OnPremiseEngine : BaseEngine
    {
        public override bool IsAvailable()
        {
            return false;
        }

        public override string[] GetLanguages()
        {
            return new string[]{};
        }
    }
}
