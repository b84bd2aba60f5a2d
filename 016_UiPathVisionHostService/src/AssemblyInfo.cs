using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UiPath.Vision.Tests")]
