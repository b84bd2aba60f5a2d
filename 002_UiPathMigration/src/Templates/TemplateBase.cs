using System.Text;

namespace UiPath.Migration.Templates
{
	/// <summary>
	/// What the preprocessed T4 templates write into: TransformText appends its text with Write and
	/// returns GenerationEnvironment.
	/// </summary>
	public class TemplateBase
	{
		protected StringBuilder GenerationEnvironment { get; set; } = new StringBuilder();

		public void Write(string textToAppend)
		{
			GenerationEnvironment.Append(textToAppend);
		}
	}

	public class ConfigTransformBase : TemplateBase { }

	public class PreDeployBase : TemplateBase { }

	public class PostDeployBase : TemplateBase { }

	public class PreInitializeBase : TemplateBase { }

	public class PostInitializeBase : TemplateBase { }
}
