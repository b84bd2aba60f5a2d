/*
 * Adds a Fill extension that overwrites every element of an array with one value.
 */
namespace UiPath.Vision.OCR.Preprocess
{
    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] originalArray, T with)
        {
            for (int i = 0; i < originalArray.Length; i++)
            {
                originalArray[i] = with;
            }
        }
    }
}
