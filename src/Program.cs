using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

class Program
{
	static void Main(string[] args)
	{
		string path = string.Empty;
		string lineNum = "1";
		bool debug = false;
		
		string rawArgs = "";
		
		for(int i = 0; i < args.Length; ++i)
		{
			string arg = args[i];
			rawArgs += arg + " \n";
			
			// Takes everything after the first ':', so "-goto:4" gives "4"; with no ':' IndexOf is
			// -1 and the whole argument "-goto" becomes the line.
			if(arg.StartsWith("-goto"))
				lineNum = arg.Substring(arg.IndexOf(":") + 1); // Example: '-goto:4'
			else if(arg == "-debug")
				debug = true;
			else
			{
				path = arg.Trim('"');
	
				// A trailing ";N" on the path overrides the line; location > 0 ignores a ';' at
				// index 0. Example: "C:\a.cs;42" gives path "C:\a.cs" and line "42".
				int location = path.LastIndexOf(';');
				if(location > 0)
				{
					lineNum = path.Substring(location + 1);
					path = path.Substring(0, location);
				}
				// Quoted so paths with spaces survive as one argument when substituted into {file}
				// or appended.
				path = string.Format("\"{0}\"", path);
			}
		}

		if(debug)
			MessageBox.Show("Unity command line: \n\n" + rawArgs, "Debug", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        
		// With no path argument nothing is launched; the last non-flag argument wins if several
		// are given.
		if(path != string.Empty)
		{
			string editorCmd = System.Environment.GetEnvironmentVariable("UNITYEDITOR");
			if(string.IsNullOrEmpty(editorCmd))
			{
				MessageBox.Show("UNITYEDITOR environment variable not defined.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			else
			{
				string editorPath = editorCmd;
				
				// Check for debug flag.
				if(editorCmd.Contains("-debug"))
				{
					debug = true;
					// Removed before splitting so the flag never reaches the editor's arguments.
					editorPath = editorPath.Replace("-debug", "");
				}
				
				string editorArgs = "";
				// If path string is enclosed in quotes, look for quotes delimiting end of path.
				if(editorPath.StartsWith("\""))
				{
					// Find closing quote. If found, split String into path and args.
					int quote = editorPath.IndexOf('"', 1);
					// Without a closing quote the whole value, opening quote included, stays as
					// the editor path.
					if(quote > 0)
					{
						editorArgs = editorPath.Substring(quote + 1).Trim();
						editorPath = editorPath.Substring(1, quote - 1).Trim();
					}
				}
				else
				{
					// If path string is not enclosed in quotations, look for space delimiting end of path.
					int space = editorPath.IndexOf(" ");
					if(space > 0)
					{
						editorArgs = editorPath.Substring(space + 1).Trim();
						editorPath = editorPath.Substring(0, space).Trim();
					}
				}
				
				// In debug mode an empty editor still reaches the dialog and Process.Start, whose
				// failure is reported below.
				if(string.IsNullOrEmpty(editorPath) && !debug)
				{
					MessageBox.Show(string.Format("UNITYEDITOR environment variable does not specify an editor.\nUNITYEDITOR={0}", editorCmd), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					if(string.IsNullOrEmpty(editorArgs))
					{
						// Default to just the path.
						editorArgs = path;
					}
					else
					{
						// Replace tokens with possible values.
						editorArgs = editorArgs.Replace("{line}", lineNum);
						
						// Every {line} token is replaced first; {file} is appended at the end when
						// absent.
						if(editorArgs.Contains("{file}"))
						{
							editorArgs = editorArgs.Replace("{file}", path);
						}
						else
						{
							// If no {file} token, assume it goes at the end.
							editorArgs = string.Format("{0} {1}", editorArgs, path);
						}
					}
				
					// Combine environment variable with file paths and line number.
					
					string unityArgs = string.Join(" ", args);
					
					string invocation = string.Format("Unity args: {0}\nUNITYEDITOR={1}\nEditor: {2}\nArguments: {3}",
						unityArgs, editorCmd, editorPath, editorArgs);
			
					// Start the editor.
					if(debug)
					{
						// Use Cancel to break, and Ok to continue invocation.
						if(MessageBox.Show(invocation, "Debug", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
						{
							// Important: halts whole process.
							return;
						}
					}
                    
					try
					{
						Process.Start(editorPath, editorArgs);
					}
					catch(Exception e)
					{
						string report = string.Format("{0}\n\n{1}", invocation, e.ToString());
						MessageBox.Show(report, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
		}
	}
}
