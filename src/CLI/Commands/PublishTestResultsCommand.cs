/*
 * Defines the options of the publish-test-results command and turns the parsed values into the
 * inputs the publishing task reads. AddCommandOptions registers the current options, then the
 * hidden deprecated ones, then the options of the base class. The getters read the parsed
 * CliContext. Several return null when their option is omitted. Test configuration and suite
 * values written as '#number' become IDs. Run and result settings become 'publishTestResults/...'
 * configuration paths. Deprecated build and test plan options are folded into the same outputs,
 * and CheckOptions adds a warning for each deprecated option or alias in use.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Completions;
using System.Linq;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Plugins;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Tasks.PublishTestResults;
using SpecSync.Utils;

namespace SpecSync.CLI.Commands;

public class PublishTestResultsCommand : LocalTestCaseProcessingCommand
{
	/// <summary>
	/// Help-text fragments spliced into the --testRunSetting and --testResultSetting descriptions
	/// below, so the listed setting names appear in both the text and the example.
	/// </summary>
	private const string TEST_RUN_OPTIONS = "For Azure DevOps you can specify 'name', 'comment', 'runType', 'buildId', 'buildNumber', 'buildFlavor', 'buildPlatform'.";
	private const string TEST_RUN_OPTIONS_EXAMPLE = "comment=Manual run";
	private const string TEST_RESULT_OPTIONS = "For Azure DevOps test results you can specify 'comment'.";
	private const string TEST_RESULT_OPTIONS_EXAMPLE = "comment=Manual run";

	#region Options

	/// <summary>
	/// Takes one or more result files separated by ';'. GetTestResultSources pairs each value with
	/// the directory that is current when it is called.
	/// </summary>
	public DelimitedOption TestResult = new(
		"--testResult",
		';',
		"The file path of the test result (.trx, .xml or .json) file to publish.",
		"TEST_RESULT_FILE",
		"-r",
		"use from config file",
		deprecatedAliases: new[] { "--testResultFile" });

	/// <summary>
	/// Gets format suggestions from the loaders in AddCommandOptions. GetTestResultFormat returns
	/// the text exactly as given, including '?'.
	/// </summary>
	public ConsoleOption<string> TestResultFormat = new(
		"--testResultFormat",
		"The file format of the file to publish (use '?' to list possible formats).",
		"FORMAT",
		alias: "-f",
		defaultValueDescriptor: "use from config file or detect automatically",
		deprecatedAliases: new[] { "--testResultFileFormat" });

	/// <summary>
	/// GetAttachedFiles splits these values on ';' once more.
	/// </summary>
	public DelimitedOption AttachedFile = new(
		"--attachFile",
		';',
		"Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')",
		"FILE",
		defaultValueDescriptor: "only the test result file is attached",
		deprecatedAliases: new[] { "--attachedFiles" });

	public ConsoleOption<string> RunName = new(
		"--runName",
		"The name of the test run to be created. Can also be used as '--testRunSetting \"name=value\"'.",
		"RUN_NAME",
		defaultValueDescriptor: "get from test result file");

	public ConsoleOption<string> RunComment = new(
		"--runComment",
		"The comment or description field of the test run to be created. Can also be used as '--testRunSetting \"comment=value\"'.",
		"COMMENT",
		defaultValueDescriptor: "get from test result file");

	public ConsoleOption<string> TestResultComment = new(
		"--testResultComment",
		"The comment added to the individual test results within the created test run. Can also be used as '--testResultSetting \"comment=value\"'.",
		"COMMENT",
		defaultValueDescriptor: "not specified");

	public DelimitedOption TestRunSettings = new(
		"--testRunSetting",
		';',
		"Can be used to specify additional settings for the test run to be created. " + TEST_RUN_OPTIONS + $" This option can be used multiple times using the 'setting=value' format, e.g. --testRunSetting \"{TEST_RUN_OPTIONS_EXAMPLE}\".",
		"SETTING");

	public DelimitedOption TestResultSettings = new(
		"--testResultSetting",
		';',
		"Can be used to specify additional settings for the individual test results. " + TEST_RESULT_OPTIONS + $" This option can be used multiple times using the 'setting=value' format, e.g. --testResultSetting \"{TEST_RESULT_OPTIONS_EXAMPLE}\".",
		"SETTING");

	/// <summary>
	/// GetTestConfiguration decides between ID and name from a leading '#'.
	/// </summary>
	public ConsoleOption<string> TestConfiguration = new(
		"--testConfiguration",
		"The Azure DevOps test configuration name or ID to publish the results for. For specifying an ID, use '#1234' format.",
		"TEST_CONFIG",
		alias: "-c",
		defaultValueDescriptor: "use from config file");

	public FlagOption DisablePipelineAssociation = new(
		"--disablePipelineAssociation",
		"If specified, the published test results will not be associated to the build or release pipeline. This is useful if the Azure DevOps project of the build is different to the project of the Test Cases.",
		seeAlsoLink: "https://help.example/specsync-pipeline-not-found");

	public ConsoleOption<string> TestSuite = new(
		"--testSuite",
		"A test suite name or ID to publish the test results to. For specifying an ID, use '#1234' format. (e.g. 'My Suite' or '#1234')",
		"TEST_SUITE",
		defaultValueDescriptor: "use from config file");

	/// <summary>
	/// Read only inside GetTestSuite, so it takes effect only when --testSuite is also given.
	/// </summary>
	public ConsoleOption<string> TestPlan = new(
		"--testPlan",
		"The name or the ID of the test plan to search the test suite in. For specifying an ID, use '#1234' format. (e.g. 'My Plan' or '#1234')",
		"TEST_PLAN",
		defaultValueDescriptor: "all test plans are scanned through");

	public DelimitedOption Hierarchies = new(
		"--hierarchy",
		';',
		"A name of a hierarchy to publish the test results to.",
		"HIERARCHY");

	#endregion


	#region Deprecated Options

	/// <summary>
	/// Hidden options kept so older command lines still parse. GetDeprecatedRunSettings turns each
	/// given value into a 'name=value' run setting, and CheckOptions warns about it.
	/// </summary>
	[Obsolete("Deprecated.")]
	public ConsoleOption<string> BuildId = new(
		"--buildId",
		"Deprecated. Please use '--testRunSetting buildId=<value>' instead",
		"BUILD_ID",
		defaultValueDescriptor: "detect from current build",
		isHidden: true);

	[Obsolete("Deprecated.")]
	public ConsoleOption<string> BuildNumber = new(
		"--buildNumber",
		"Deprecated. Please use '--testRunSetting buildNumber=<value>' instead",
		"BUILD_NUMBER",
		defaultValueDescriptor: "detect from current build",
		isHidden: true);

	[Obsolete("Deprecated.")]
	public ConsoleOption<string> BuildFlavor = new(
		"--buildFlavor",
		"Deprecated. Please use '--testRunSetting buildFlavor=<value>' instead",
		"BUILD_FLAVOR",
		defaultValueDescriptor: "detect from current build",
		isHidden: true);

	[Obsolete("Deprecated.")]
	public ConsoleOption<string> BuildPlatform = new(
		"--buildPlatform",
		"Deprecated. Please use '--testRunSetting buildPlatform=<value>' instead",
		"BUILD_PLATFORM",
		defaultValueDescriptor: "detect from current build",
		isHidden: true);

	/// <summary>
	/// Hidden. SetDeprecatedTestPlan turns it into an ID-form test plan, and --testPlan overwrites
	/// that when both are given.
	/// </summary>
	[Obsolete("Deprecated.")]
	public ConsoleOption<string> TestPlanId = new(
		"--testPlanId",
		"Deprecated. Please use '--testPlan' instead.",
		"TEST_PLAN_ID",
		defaultValueDescriptor: "all test plans are scanned through",
		isHidden: true);

	#endregion

	public PublishTestResultsCommand() : base("publish-test-results", "Publish local test results to Azure DevOps server.")
	{
	}

	public override void AddCommandOptions(IFileSystem fileSystem)
	{
		// The completion source is attached before the option is added, so format suggestions come
		// from the available result loaders.
		TestResultFormat.CompletionSources.Add(GetTestResultFormatCompletions);
		Add(TestResult);
		Add(TestResultFormat);
		Add(AttachedFile);
		Add(RunName);
		Add(RunComment);
		Add(TestResultComment);
		Add(TestRunSettings);
		Add(TestResultSettings);
		Add(TestConfiguration);
		Add(DisablePipelineAssociation);
		Add(TestSuite);
		Add(TestPlan);
		Add(Hierarchies);

		// Deprecated options are registered after the current ones and before the base class
		// options.
		AddDeprecatedCommandOptions();

		base.AddCommandOptions(fileSystem);
	}

	private static IEnumerable<string> GetTestResultFormatCompletions(CompletionContext arg)
	{
		// Only text completion contexts get format suggestions; any other context gets an empty
		// array.
		if (arg is not TextCompletionContext)
			return Array.Empty<string>();

		// A format name is the part of a loader's service description before the first ':'. An
		// all-uppercase name such as 'TRX' becomes 'trx'; any other name is camel-cased.
		return LoadTestResultTask.GetAvailableLoaders(new TestResultLoaderProvider())
			.Select(x => x.ServiceDescription.Split(':')[0])
			.Select(f =>
				{
					return f.All(char.IsUpper) ? f.ToLowerInvariant() : f.ToCamelCase();
				})
			.ToArray();
	}

	public List<TestResultSource> GetTestResultSources(CliContext context)
	{
		// Null means no result file was given on the command line, which callers can tell apart
		// from a list.
		if (TestResult.IsOmitted(context))
			return null;

		// The directory is read once, so every source shares the same base folder for resolving
		// relative paths.
		var baseFolder = context.FileSystem.Directory.GetCurrentDirectory();

		return TestResult.GetValue<string[]>(context)
			.Select(v => new TestResultSource()
			{
				Value = v,
				BaseFolder = baseFolder
			}).ToList();
	}

	public string GetTestResultFormat(CliContext context)
	{
		return TestResultFormat.GetValueOrDefault(context);
	}

	public string[] GetAttachedFiles(CliContext context)
	{
		// Defaults to null when omitted. Otherwise each value is split on ';', so
		// 'error1.png;error2.log' yields two paths.
		return AttachedFile.GetValueOrDefault(context, null, fileNames =>
			fileNames.SelectMany(fn => fn.Split(';')).ToArray());
	}

	public string GetRunName(CliContext context)
	{
		return RunName.GetValueOrDefault(context);
	}

	public string GetRunComment(CliContext context)
	{
		return RunComment.GetValueOrDefault(context);
	}

	public string GetTestResultComment(CliContext context)
	{
		return TestResultComment.GetValueOrDefault(context);
	}

	public IEnumerable<string> GetCustomConfigSettings(CliContext context)
	{
		// Run settings come first, followed by settings built from deprecated build options, each
		// prefixed with its configuration path. For example, 'comment=Manual run' becomes
		// 'publishTestResults/testRunSettings/comment=Manual run', and '--buildId 42' becomes
		// 'publishTestResults/testRunSettings/buildId=42'. This is an iterator, so the options are
		// read only when the result is enumerated.
		var testRunSettings = TestRunSettings.GetValue<string[]>(context).Concat(GetDeprecatedRunSettings(context));
		foreach (var s in testRunSettings)
			yield return "publishTestResults/testRunSettings/" + s;

		var testResultSettings = TestResultSettings.GetValue<string[]>(context);
		foreach (var s in testResultSettings)
			yield return "publishTestResults/testResultSettings/" + s;
	}

	public TestConfigurationConfiguration GetTestConfiguration(CliContext context)
	{
		if (TestConfiguration.IsOmitted(context))
			return null;

		var val = TestConfiguration.GetValueOrDefault(context);

		// '#1234' yields Id 1234. A value whose text after '#' is not an integer, such as '#abc'
		// or a lone '#', is kept whole as a Name, as is any value without '#'.
		if (val.StartsWith("#") && int.TryParse(val[1..], out var testConfigId))
			return new TestConfigurationConfiguration
			{
				Id = testConfigId
			};
		else
			return new TestConfigurationConfiguration
			{
				Name = val
			};
	}

	public bool? GetDisablePipelineAssociation(CliContext context)
	{
		return DisablePipelineAssociation.GetValueOrNull(context);
	}

	public TestSuiteConfiguration GetTestSuite(CliContext context)
	{
		// Returning null here means --testPlan and --testPlanId are ignored whenever --testSuite
		// is omitted.
		if (TestSuite.IsOmitted(context))
			return null;

		var config = new TestSuiteConfiguration();
		var testSuiteVal = TestSuite.GetValueOrDefault(context);

		// Same '#number' rule as for test configurations, but a value that is not an ID becomes a
		// title search instead of a name.
		if (testSuiteVal.StartsWith("#") && int.TryParse(testSuiteVal[1..], out var testSuiteId))
		{
			config.Id = testSuiteId;
		}
		else
		{
			config.TitleSearch = testSuiteVal;
		}

		// The deprecated plan ID is applied first so that --testPlan, when also given, overwrites
		// it.
		SetDeprecatedTestPlan(config, context);
		if (TestPlan.IsSpecified(context))
		{
			config.TestPlan = TestPlan.GetValue<string>(context);
		}

		return config;
	}

	public List<string> GetHierarchies(CliContext context)
	{
		return Hierarchies.GetValueOrDefaultList(context);
	}

	/// <summary>
	/// Registering these lets old command lines parse, while isHidden keeps them out of the help
	/// listing.
	/// </summary>
	private void AddDeprecatedCommandOptions()
	{
		Add(BuildId);
		Add(BuildNumber);
		Add(BuildFlavor);
		Add(BuildPlatform);

		Add(TestPlanId);
	}

	private void SetDeprecatedTestPlan(TestSuiteConfiguration testSuiteConfiguration, CliContext context)
	{
		if (TestPlanId.IsSpecified(context))
		{
			// Leading '#' characters are trimmed before one is added, so both '55' and '#55' give
			// '#55'.
			testSuiteConfiguration.TestPlan = "#" + TestPlanId.GetValue<string>(context).TrimStart('#');
		}
	}

	/// <summary>
	/// Yields nothing when no deprecated build option is given, leaving only the --testRunSetting
	/// values in GetCustomConfigSettings.
	/// </summary>
	private IEnumerable<string> GetDeprecatedRunSettings(CliContext context)
	{
		if (BuildId.IsSpecified(context))
			yield return "buildId=" + BuildId.GetValue<string>(context);

		if (BuildNumber.IsSpecified(context))
			yield return "buildNumber=" + BuildNumber.GetValue<string>(context);

		if (BuildFlavor.IsSpecified(context))
			yield return "buildFlavor=" + BuildFlavor.GetValue<string>(context);

		if (BuildPlatform.IsSpecified(context))
			yield return "buildPlatform=" + BuildPlatform.GetValue<string>(context);
	}

	public override void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
	{
		// Base warnings come first; the checks below only append to the list.
		base.CheckOptions(warnings, context);

		// The out value is whichever deprecated alias was used, so the warning quotes the spelling
		// actually typed.
		if (TestResult.IsDeprecatedAliasSpecified(context, out var fileAlias))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_TEST_RESULT_FILE_ALIAS,
				$"The '{fileAlias}' setting has been deprecated and will be removed in v6. Please use '--testResult' or '-r' options instead."));
		}

		if (TestResultFormat.IsDeprecatedAliasSpecified(context, out var formatAlias))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_TEST_RESULT_FILE_FORMAT_ALIAS,
				$"The '{formatAlias}' setting has been deprecated and will be removed in v6. Please use '--testResultFormat' or '-f' options instead."));
		}

		if (AttachedFile.IsDeprecatedAliasSpecified(context, out var attachFileAlias))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_RUN_ATTACHED_FILE_ALIAS,
				$"The '{attachFileAlias}' setting has been deprecated and will be removed in v6. Please use '--attachFile' instead."));
		}

		if (TestPlanId.IsSpecified(context))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_TEST_PLAN_ID,
				"The '--testPlanId' setting has been deprecated and will be removed in v6. Please use '--testPlan' instead."));
		}

		// Each deprecated build option raises its own warning, even when several are given
		// together.
		if (BuildId.IsSpecified(context))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_BUILD_ID,
				"The '--buildId' setting has been deprecated and will be removed in v6. Please use '--testRunSetting buildId=<value>' instead."));
		}

		if (BuildNumber.IsSpecified(context))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_BUILD_ID,
				"The '--buildNumber' setting has been deprecated and will be removed in v6. Please use '--testRunSetting buildNumber=<value>' instead."));
		}

		if (BuildFlavor.IsSpecified(context))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_BUILD_ID,
				"The '--buildFlavor' setting has been deprecated and will be removed in v6. Please use '--testRunSetting buildFlavor=<value>' instead."));
		}

		if (BuildPlatform.IsSpecified(context))
		{
			warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DEPRECATED_BUILD_ID,
				"The '--buildPlatform' setting has been deprecated and will be removed in v6. Please use '--testRunSetting buildPlatform=<value>' instead."));
		}
	}
}
