using System.CodeDom.Compiler;

namespace UiPath.Migration.Templates
{
	[GeneratedCode("Microsoft.VisualStudio.TextTemplating", "15.0.0.0")]
	public class PostInitialize : PostInitializeBase
	{
		public virtual string TransformText()
		{
			this.Write(@"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UiPath.Migration.Parameters;

namespace UiPath.Migration.Migrations
{
	[MigrationTimestamp(""");
			this.Write("$(MigrationTimestamp)");
			this.Write("\")]\r\n\tpublic sealed class ");
			this.Write("$(MigrationName)");
			this.Write(@"_PostInitialize : PostInitializeEnvironmentMigration
	{
		public ");
			this.Write("$(MigrationName)");
			this.Write(@"_PostInitialize(EnvironmentParameters environmentParameters)
			: base(environmentParameters)
		{
        
		}

		public override void Run()
		{
	
		}
	}
}
");
			return this.GenerationEnvironment.ToString();
		}
	}
}
