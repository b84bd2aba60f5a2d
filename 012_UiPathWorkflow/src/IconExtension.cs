using System.Linq;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using UiPath.Core;

// ReSharper disable once CheckNamespace
namespace UiPath.Workflow
{
    public class IconExtension : MarkupExtension
    {
        private string _source;

        public string Source
        {
            get { return _source; }
            set
            {
                //
                // Whether we are in designer or runtime we want to use the same
                // URIs as it uniforms the Source property across our packages'
                // resources.
                //
                _source = "pack://application:,,," + value;
            }
        }

        public int Size { get; set; }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            var dec = BitmapDecoder.Create(new System.Uri(Source), BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // Picks the frame whose width approximately equals Size, otherwise the narrowest
            // frame. An image with no frames throws at First.
            var res = dec.Frames.FirstOrDefault(f => Utils.IsApproximatelyEqual(f.Width, Size));
            if (res == null)
            {
                res = dec.Frames.OrderBy(f => f.Width).First();
            }
            return res;
        }

        public IconExtension(string source, int size): this()
        {
            this.Source = source;
            this.Size = size;
        }

        public IconExtension()
        {
        }
    }
}
