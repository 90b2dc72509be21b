using System;
using System.IO;
using Autodesk.Revit.UI;
using Xunit;

namespace StructMatch.Tests {
    public class CommandTests {
        [Theory]
        [InlineData("2023", null, "Open a Revit project before exporting.")]
        [InlineData("2023", "{\"family_document\":true,\"members\":[]}", "Open a Revit project before exporting.")]
        [InlineData("2025", "{\"members\":[]}", "This build supports Revit 2023 only.")]
        public void HostLoadsTheCommandThatFailsBeforeAnyDialog(string version, string model, string message) {
            string[] args = model == null ? new[] { "--version", version, "StructMatch.addin" }
                : new[] { "--version", version, "StructMatch.addin", Models.Write(model) };
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { Assert.Equal(Result.Failed, RevitStandIn.Program.Run(args)); }
            finally { Console.SetOut(console); }
            // TaskDialog.Show writes to standard output, so matching the whole trimmed output
            // proves no dialog was shown.
            Assert.Equal("Result: Failed: " + message, output.ToString().Trim());
        }
    }
}
