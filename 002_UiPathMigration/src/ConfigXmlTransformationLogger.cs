/*
 * Passes only error reports from the XML transformation library to a callback given by the caller,
 * and drops messages, warnings and section markers. Migrator creates one for each config
 * transform. Its callback logs the text and throws an exception.
 */
using System;
using Microsoft.Web.XmlTransform;
using UiPath.Migration.Parameters;

namespace UiPath.Migration
{
	internal class ConfigXmlTransformationLogger : IXmlTransformationLogger
	{
		/// <summary>
		/// Must not be null, because every error overload calls it without checking.
		/// </summary>
		private Action<string> _onError;

		public ConfigXmlTransformationLogger(Action<string> onError)
		{
			_onError = onError;
		}

		public void EndSection(string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void EndSection(MessageType type, string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void LogError(string message, params object[] messageArgs)
		{
			// messageArgs are never put into message, so any format placeholders reach the
			// callback as written.
			_onError.Invoke(message);
		}

		public void LogError(string file, string message, params object[] messageArgs)
		{
			_onError.Invoke(message);
		}

		public void LogError(string file, int lineNumber, int linePosition, string message, params object[] messageArgs)
		{
			_onError.Invoke($"{message}. At XML line {lineNumber}, position {linePosition}");
		}

		public void LogErrorFromException(Exception ex)
		{
			_onError.Invoke(ex.Message);
		}

		public void LogErrorFromException(Exception ex, string file)
		{
			_onError.Invoke(ex.Message);
		}

		public void LogErrorFromException(Exception ex, string file, int lineNumber, int linePosition)
		{
			_onError.Invoke($"{ex.Message}. At XML line {lineNumber}, position {linePosition}");
		}

		public void LogMessage(string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void LogMessage(MessageType type, string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void LogWarning(string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void LogWarning(string file, string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void LogWarning(string file, int lineNumber, int linePosition, string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void StartSection(string message, params object[] messageArgs)
		{
			// do nothing
		}

		public void StartSection(MessageType type, string message, params object[] messageArgs)
		{
			// do nothing
		}
	}
}
