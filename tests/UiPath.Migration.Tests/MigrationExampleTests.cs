/*
 * Runs Program.Main the way the installer does and checks the result by XPath and the history
 * file. Each test gets its own temp directory with fresh copies of the sample web.config and
 * parameters.xml, and Dispose deletes that directory. xUnit makes a new instance of the class for
 * every test, so no test sees another test's files. Run always passes "Default", the config path,
 * the history path and the parameters path, then any command words. Each test checks Main's return
 * code: 0 when the run completed, 1 when it stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using UiPath.Migration.Example;
using Xunit;

namespace UiPath.Migration.Tests
{
	/// <summary>
	/// Runs the migration example the way the installer does, on a copy of the shipped sample
	/// web.config and parameters.xml.
	/// </summary>
	public class MigrationExampleTests : IDisposable
	{
		const string EncryptionKeyIn = "/configuration/{0}/add[@key='EncryptionKey']/@value";
		/// <summary>
		/// Uses local-name() so the binding elements match whatever namespace they are declared in.
		/// The path climbs from assemblyIdentity to its parent and reads the sibling
		/// bindingRedirect's newVersion.
		/// </summary>
		const string ODataEdmVersion = "//*[local-name()='assemblyIdentity'][@name='Microsoft.OData.Edm']/../*[local-name()='bindingRedirect']/@newVersion";

		/// <summary>
		/// A Guid in "N" format (32 hex digits, no dashes) gives every test instance a directory of
		/// its own.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "migration-" + Guid.NewGuid().ToString("N"));
		string WebConfig => Path.Combine(_dir, "web.config");
		string History => Path.Combine(_dir, "history.txt");

		public MigrationExampleTests()
		{
			// The history file is not created here, so if it is still missing after a failed run,
			// nothing was recorded.
			Directory.CreateDirectory(_dir);
			CopySample("web.config");
			CopySample("parameters.xml");
		}

		/// <summary>
		/// The recursive delete also removes everything Run wrote, including history.txt.
		/// </summary>
		public void Dispose() => Directory.Delete(_dir, true);

		/// <summary>
		/// Overwrite is true so a test can put back the untouched web.config partway through, as
		/// the history test does.
		/// </summary>
		void CopySample(string name) =>
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", name), Path.Combine(_dir, name), true);

		/// <summary>
		/// Example: Run("get") passes {"Default", web.config, history.txt, parameters.xml, "get"},
		/// and Run() passes only the first four.
		/// </summary>
		int Run(params string[] command) =>
			Program.Main(new[] { "Default", WebConfig, History, Path.Combine(_dir, "parameters.xml") }.Concat(command).ToArray());

		/// <summary>
		/// Loads the file again on every call, so each assertion sees what Main last saved.
		/// </summary>
		string Read(string xpath)
		{
			var doc = new XmlDocument();
			doc.Load(WebConfig);
			var node = doc.SelectSingleNode(xpath);
			// An attribute node returns its text through Value. An element's Value is null, so its
			// markup is returned instead, and NotNull checks can test whether an element is there.
			// A missing node gives null either way.
			return node?.Value ?? node?.OuterXml;
		}

		string[] HistoryLines() => File.ReadAllLines(History);

		[Fact]
		public void FullRunAppliesThePendingStepsInOrderAndRecordsThem()
		{
			Assert.Equal(0, Run());

			// Post-deploy steps: the key moved to its own section, the disabled HD flag removed, and
			// the OData binding of the later step wins over the one of the initial step.
			Assert.Null(Read(string.Format(EncryptionKeyIn, "appSettings")));
			// The key's value must come through the move unchanged.
			Assert.Equal("SAMPLE-ENCRYPTION-KEY", Read(string.Format(EncryptionKeyIn, "secureAppSettings")));
			Assert.Null(Read("//add[@key='Robots.HighDensity.Enabled']"));
			// Both steps set this redirect, and only the later step's version is accepted.
			Assert.Equal("7.1.0.0", Read(ODataEdmVersion));
			// Config transforms.
			Assert.NotNull(Read("/configuration/appSettings/add[@key='CustomTitle']"));
			Assert.NotNull(Read("/configuration/appSettings/add[@key='HelpUrl']"));

			var history = HistoryLines();
			// Sixteen lines, from the initial step to the date-format step, pin down both how many
			// steps were applied and in what order.
			Assert.Equal(16, history.Length);
			Assert.Equal("201706281437201_Initial", history.First());
			Assert.Equal("201712271255511_Add_Date_Format_To_Logs", history.Last());
		}

		[Fact]
		public void EncryptionKeyIsKeptWhenTheSecureSectionIsAlreadyDeclared()
		{
			// Declares secureAppSettings in configSections before the run, so the step finds the
			// section already present.
			var doc = new XmlDocument();
			doc.Load(WebConfig);
			var section = doc.CreateElement("section");
			section.SetAttribute("name", "secureAppSettings");
			doc.SelectSingleNode("/configuration/configSections").AppendChild(section);
			doc.Save(WebConfig);

			Assert.Equal(0, Run());

			// The key is searched for anywhere in the document, so this passes whichever section
			// the step leaves it in, as long as the value is unchanged.
			Assert.Equal("SAMPLE-ENCRYPTION-KEY", Read("//add[@key='EncryptionKey']/@value"));
		}

		[Fact]
		public void SecondRunAppliesNothing()
		{
			Assert.Equal(0, Run());
			// Takes the file text and the history after the first run; the second run must leave
			// both exactly as they were.
			var config = File.ReadAllText(WebConfig);
			var history = HistoryLines();

			Assert.Equal(0, Run());

			Assert.Equal(config, File.ReadAllText(WebConfig));
			Assert.Equal(history, HistoryLines());
		}

		[Fact]
		public void SetsAndReadsEnvironmentParameters()
		{
			// The JSON nests by component, and Redis.Server is expected in the flat appSettings
			// key LoadBalancer.Redis.Server.
			Assert.Equal(0, Run("set", "{\"Redis\":{\"Server\":\"127.0.0.1\",\"Port\":6380}}"));
			Assert.Equal("127.0.0.1", Read("//add[@key='LoadBalancer.Redis.Server']/@value"));

			var output = new StringWriter();
			// Redirects Console.Out to capture what "get" prints. The finally puts the real writer
			// back even if Run throws.
			var console = Console.Out;
			Console.SetOut(output);
			try { Assert.Equal(0, Run("get")); }
			finally { Console.SetOut(console); }

			var parameters = JObject.Parse(output.ToString());
			Assert.Equal("127.0.0.1", (string)parameters["Redis"]["Server"]);
			Assert.Equal(6380, (int)parameters["Redis"]["Port"]);
			// Without a server ElasticSearch is left out; a file-path feed gets an activities feed beside it.
			Assert.Equal(JTokenType.Null, parameters["ElasticSearch"].Type);
			Assert.Equal("~/NuGetPackages/Activities", (string)parameters["NuGet"]["Activities"]["Url"]);
		}

		[Fact]
		public void SetsParametersWithoutAParametersFile()
		{
			// With parameters.xml gone, "set" must still write to web.config.
			File.Delete(Path.Combine(_dir, "parameters.xml"));
			Assert.Equal(0, Run("set", "{\"Redis\":{\"Server\":\"127.0.0.1\"}}"));
			Assert.Equal("127.0.0.1", Read("//add[@key='LoadBalancer.Redis.Server']/@value"));
		}

		[Fact]
		public void StepsInTheHistoryAreSkippedInEveryStageAndOnlyNewOnesRecorded()
		{
			Assert.Equal(0, Run());
			// History as an older installer may leave it: one step missing, a repeat, stray spaces.
			var history = HistoryLines().Where(l => !l.Contains("Remove_RobotsHighDensity")).ToList();
			history.Add(history[0] + "  ");
			history.Add("");
			File.WriteAllLines(History, history);
			// Puts back the untouched web.config. Steps still listed in history must not run
			// again, even though their changes are gone.
			CopySample("web.config");

			Assert.Equal(0, Run());

			Assert.Null(Read("//add[@key='Robots.HighDensity.Enabled']"));
			// The key still in appSettings and CustomTitle still absent show that both the
			// post-deploy steps and the transforms checked the history.
			Assert.NotNull(Read(string.Format(EncryptionKeyIn, "appSettings")));
			Assert.Null(Read("/configuration/appSettings/add[@key='CustomTitle']"));
			// history.Count includes the repeat and the blank line: 16 - 1 + 2 = 17 lines, and one
			// new line makes 18.
			Assert.Equal(history.Count + 1, HistoryLines().Length);
			Assert.Equal("201711271946561_Remove_RobotsHighDensity", HistoryLines().Last());
		}

		[Fact]
		public void MissingWebConfigStopsBeforeAnyStage()
		{
			File.Delete(WebConfig);

			// Return code 1 with no history file shows the run stopped before any stage and
			// recorded nothing.
			Assert.Equal(1, Run());
			Assert.False(File.Exists(History));
		}

		[Fact]
		public void FailingStepStopsItsStageAndNothingIsRecorded()
		{
			// Without <runtime> the initial step's assembly bindings have nowhere to go.
			var doc = new XmlDocument();
			doc.Load(WebConfig);
			// Removing <runtime> makes the initial step fail.
			doc.DocumentElement.RemoveChild(doc.SelectSingleNode("/configuration/runtime"));
			doc.Save(WebConfig);

			Assert.Equal(1, Run());

			// The nwebsec element, the key still in appSettings and the absent CustomTitle show
			// the file was left as it was before the run.
			Assert.NotNull(Read("/configuration/nwebsec"));
			Assert.NotNull(Read(string.Format(EncryptionKeyIn, "appSettings")));
			Assert.Null(Read("/configuration/appSettings/add[@key='CustomTitle']"));
			Assert.False(File.Exists(History));
		}
	}
}
