/*
 * Tests run Program.Main in-process with UNITYEDITOR and EDITOR_LOG set, then check two results:
 * the message boxes it shows, which a timer records and closes, and the arguments the launched
 * program writes to the log. Run must come before Received, because Run deletes the log and points
 * EDITOR_LOG at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ProgramTests
{
	/// <summary>
	/// Four levels up from the build output directory leads to the stubs folder.
	/// </summary>
	static readonly string Editor = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/editor"));
	/// <summary>
	/// Static, so one log path per test process; the GUID keeps separate processes apart.
	/// </summary>
	static readonly string Log = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid() + ".log");

	// Runs Program.Main as Unity starts it; answers each box in turn with the given results
	// (OK when none are left) and returns the boxes shown as "caption|message".
	static List<string> Run(string unityEditor, string[] args, params DialogResult[] answers)
	{
		// Deleting first means Received sees only this run's output, and null means nothing was
		// launched.
		File.Delete(Log);
		Environment.SetEnvironmentVariable("EDITOR_LOG", Log);
		// Null unsets the variable; otherwise the EDITOR token becomes the real path, so "EDITOR
		// +{line}" becomes "<path> +{line}".
		Environment.SetEnvironmentVariable("UNITYEDITOR", unityEditor == null ? null : unityEditor.Replace("EDITOR", Editor));
		var boxes = new List<string>();
		// A Forms timer ticks inside the modal box's message loop, so it can answer while Main is
		// blocked in the box.
		var timer = new System.Windows.Forms.Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			if(Application.OpenForms.Count == 0)
				return;
			Form box = Application.OpenForms[Application.OpenForms.Count - 1];
			// The message text is read by reflection from a private field of the box's form type.
			var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
			// Setting DialogResult closes the modal form, which lets Main continue.
			box.DialogResult = boxes.Count < answers.Length ? answers[boxes.Count] : DialogResult.OK;
			boxes.Add(box.Text + "|" + text);
		};
		timer.Start();
		Assembly.Load("Program").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		timer.Stop();
		return boxes;
	}

	// What the stand-in editor received, one argument a line, or null when it was not started.
	static string Received()
	{
		// Polls for up to 2 s (20 × 100 ms), then waits 100 ms more so the writer can finish.
		for(int i = 0; i < 20 && !File.Exists(Log); ++i)
			Thread.Sleep(100);
		Thread.Sleep(100);
		return File.Exists(Log) ? File.ReadAllText(Log) : null;
	}

	static string Unity(params string[] args)
	{
		// For example, ("/p/a.cs", "-debug") gives "Debug|Unity command line: \n\n/p/a.cs \n-debug
		// \n".
		return "Debug|Unity command line: \n\n" + string.Concat(Array.ConvertAll(args, a => a + " \n"));
	}

	[Theory]
	[InlineData("\"EDITOR\" -l {line} {file}", new[] { "/p/a b.cs;42" }, "-l\n42\n/p/a b.cs\n")]
	[InlineData("EDITOR +{line}", new[] { "-goto:7", "/p/a.cs" }, "+7\n/p/a.cs\n")]
	[InlineData("EDITOR", new[] { "/p/a.cs" }, "/p/a.cs\n")]
	[InlineData("EDITOR {file}", new string[0], null)]
	public void OpensScriptAtLine(string unityEditor, string[] args, string received)
	{
		Assert.Empty(Run(unityEditor, args));
		Assert.Equal(received, Received());
	}

	[Theory]
	[InlineData("EDITOR {file}", new[] { "/p/a.cs", "-debug" }, DialogResult.Cancel, null)]
	[InlineData("EDITOR -debug {file}", new[] { "/p/a.cs" }, DialogResult.OK, "/p/a.cs\n")]
	public void DebugShowsInvocation(string unityEditor, string[] args, DialogResult answer, string received)
	{
		// The command line Unity gave is shown, before the invocation, only for Unity's own -debug flag.
		bool unityDebug = Array.IndexOf(args, "-debug") >= 0;
		// With -debug, the command-line box comes first and gets OK, so the answer under test goes
		// to the second box.
		var boxes = unityDebug ? Run(unityEditor, args, DialogResult.OK, answer) : Run(unityEditor, args, answer);
		var expected = new List<string> { string.Format("Debug|Unity args: {0}\nUNITYEDITOR={1}\nEditor: {2}\nArguments: \"/p/a.cs\"", string.Join(" ", args), unityEditor.Replace("EDITOR", Editor), Editor) };
		if(unityDebug)
			expected.Insert(0, Unity(args));
		Assert.Equal(expected, boxes);
		Assert.Equal(received, Received());
	}

	[Theory]
	[InlineData(null, "UNITYEDITOR environment variable not defined.")]
	[InlineData("\"\" {file}", "UNITYEDITOR environment variable does not specify an editor.\nUNITYEDITOR=\"\" {file}")]
	public void ReportsConfigurationError(string unityEditor, string message)
	{
		Assert.Equal(new[] { "Error|" + message }, Run(unityEditor, new[] { "/p/a.cs" }));
		Assert.Null(Received());
	}

	[Theory]
	[InlineData("/nonexistent/editor {file}", 1, "/nonexistent/editor")]
	[InlineData("\"\" -debug {file}", 2, "")]
	public void ReportsLaunchFailure(string unityEditor, int count, string editor)
	{
		// The -debug in UNITYEDITOR shows a debug box before the error, so count is 2; the
		// exception text after "System." varies, hence StartsWith.
		var boxes = Run(unityEditor, new[] { "/p/a.cs" });
		Assert.Equal(count, boxes.Count);
		Assert.StartsWith(string.Format("Error|Unity args: /p/a.cs\nUNITYEDITOR={0}\nEditor: {1}\nArguments: \"/p/a.cs\"\n\nSystem.", unityEditor, editor), boxes[count - 1]);
		Assert.Null(Received());
	}
}
