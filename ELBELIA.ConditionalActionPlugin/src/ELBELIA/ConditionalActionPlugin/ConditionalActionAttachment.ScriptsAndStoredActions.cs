using System.IO;
using AsyncAwaitBestPractices;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin
{
	public partial class ConditionalActionAttachment
	{
		/// <summary>
		/// Queues a script from the Scripts folder (or a full path) on the attachment's script
		/// runner, with the attachment and its grain gage in scope, and returns without waiting for
		/// it. A script that fails is logged.
		/// </summary>
		public void RunScript(string scriptName)
		{
			string scriptFile = Path.Combine(PluginConfiguration.ConfigurationRoot, ScriptsFolderName, scriptName);
			Logger.LogInformation("Running conditional action script {Script}", scriptFile);
			QueuedScriptExecution execution = ScriptRunner.QueueCustomScriptFromFile(scriptFile,
				new ScriptVariable(ReservedScriptVariables.Attachment, this),
				new ScriptVariable(ReservedScriptVariables.GrainGage, AttachedParent));
			WaitForScript(execution).SafeFireAndForget(e => Logger.LogError(e, "Conditional action script {Script} failed", scriptFile));
		}

		private static async Task WaitForScript(QueuedScriptExecution execution) => await execution;

		/// <summary>
		/// Reads every saved statement in the Conditions folder. A file that does not read as a
		/// statement is logged and left out.
		/// </summary>
		private void LoadExistingConditionalActionsFromDisk()
		{
			_conditionalActions = new List<ConditionalActionStatement>();
			string configDirectory = Path.Combine(PluginConfiguration.ConfigurationRoot, ConditionalActionsFolderName);
			if (!Directory.Exists(configDirectory))
			{
				return;
			}

			foreach (string file in Directory.GetFiles(configDirectory, "*" + ConditionalActionFileExtension))
			{
				try
				{
					ConditionalActionStatement statement = ConditionalActionStatement.DeserializeFile(file);
					if (statement is not null)
					{
						_conditionalActions.Add(statement);
					}
				}
				catch (Exception e)
				{
					Logger.LogError(e, "Failed to read conditional action {File}", file);
				}
			}
		}
	}
}
