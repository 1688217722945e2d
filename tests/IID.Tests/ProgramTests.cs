/*
 * Drives the console program end to end by invoking its non-public Main through reflection with
 * file paths as arguments, capturing what it prints, then parsing the _omni.vmf files it writes
 * beside each input. Each test gets a fresh temporary folder holding a copy of test.vmf, made by
 * the constructor and deleted by Dispose. The static constructor points standard input at
 * /dev/null on non-Windows hosts, and RunMain catches the exception that ends Main, so Main
 * returns instead of waiting for a key. The last test calls Wildcard.wildcmp directly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using KeyValueFormatterExample;
using Xunit;

namespace IID.Tests
{
    /// <summary>
    /// Runs Program.Main as the program runs it, on copies of the test map in a folder of each
    /// test's own; the tests of one class run one at a time, as console output is global.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder
        /// and never sees another test's outputs.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), "iid-" + Guid.NewGuid());
        /// <summary>
        /// Path of the test.vmf copy made by the constructor, passed to Main as a map in most
        /// tests.
        /// </summary>
        private string map;

        /// <summary>
        /// These libc imports are called only on non-Windows hosts, from the static constructor.
        /// </summary>
        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int dup2(int oldfd, int newfd);

        /// <summary>
        /// A static constructor runs once, before the first instance is made, so the input change
        /// holds for the whole test process.
        /// </summary>
        static ProgramTests()
        {
            // dotnet test in a terminal hands the terminal to the test host as its input, where
            // Console.ReadKey would wait for a key; from /dev/null it returns at once.
            if (!OperatingSystem.IsWindows() && !Console.IsInputRedirected)
            {
                // dup2 makes the descriptor opened on /dev/null become descriptor 0, the process's
                // standard input.
                dup2(open("/dev/null", 0), 0);
            }
        }

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            map = CopyMap("test.vmf");
        }

        public void Dispose()
        {
            // The recursive delete also removes the _omni.vmf files Main wrote.
            Directory.Delete(folder, true);
        }

        private string CopyMap(string name)
        {
            var path = Path.Combine(folder, name);
            // Every copy holds test.vmf's content whatever name it is given, so second.vmf and
            // kept.vmf are the same map under other names.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "test.vmf"), path);
            return path;
        }

        private static string RunMain(params string[] args)
        {
            // Main is found by assembly-qualified name because it is not public; the args array is
            // wrapped in object[] so Invoke passes it as Main's one string[] argument rather than
            // spreading its strings as separate arguments.
            var main = Type.GetType("IID.Program, IID").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var output = new StringWriter();
            var previous = Console.Out;
            // Output goes to a StringWriter and is restored in finally, so later tests write to
            // the real console even if Main throws something other than the caught exception.
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException)
            {
                // Main ends in Console.ReadKey, which throws where input is redirected.
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private ValveMap ReadOutput(string name)
        {
            using (var reader = new StreamReader(Path.Combine(folder, name)))
            {
                // Same reader setup as MapTests, reading back a file Main wrote.
                return (ValveMap)ValveMap.FromTokenreader(new CTokenReader(reader, new BackgroundWorker { WorkerReportsProgress = true }), "ValveMap");
            }
        }

        private static ValveMap.EntityInstance Entity(ValveMap map, int id)
        {
            // List.Find returns null when no entity has that id.
            return map.Entity.Find(e => e.ID == id);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var output = RunMain();

            Assert.Contains("You must drag input VMF files onto this program or pass them via command line.", output);
            Assert.Contains("pass the \"-norepos\" parameter BEFORE the file", output);
        }

        [Fact]
        public void ObfuscatesNamesInEveryMap()
        {
            CopyMap("second.vmf");

            var output = RunMain(map, Path.Combine(folder, "second.vmf"));

            Assert.Contains("Done \"test.vmf\".", output);
            Assert.Contains("Done \"second.vmf\".", output);
            // Both inputs hold the same map, so identical outputs show the result depends only on
            // the map's content, not on its file name or on a map handled before it in the same
            // run.
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "test_omni.vmf")), File.ReadAllText(Path.Combine(folder, "second_omni.vmf")));
            var result = ReadOutput("second_omni.vmf");
            // Numbers follow encounter order; lamp1, lamp2, prop* and prop1 took 3, 4, 7 and 8
            // before the wildcards kept them.
            Assert.Equal("0", Entity(result, 10).GetName());
            // The same numbers recur as targets below: targets reading "1" line up with entity
            // 20's new name.
            Assert.Equal("1", Entity(result, 20).GetName());
            Assert.Equal("2", Entity(result, 30).GetKeyValue("filtername"));
            Assert.Equal("2", Entity(result, 50).GetName());
            Assert.Equal("5", Entity(result, 60).GetName());
            Assert.Equal("6", Entity(result, 80).GetName());
            Assert.Equal("9", Entity(result, 91).GetName());
            Assert.Equal("1", Entity(result, 91).GetKeyValue("parentname"));
            var relayLinks = Entity(result, 10).Connections;
            Assert.Equal("1", relayLinks[0].Value.TargetEntityNameOrClass);
            Assert.Equal("0", relayLinks[2].Value.TargetEntityNameOrClass);
            // Whole names alone are replaced in AddOutput parameters, whatever their case.
            Assert.Equal("OnUser1 1:SetParent:door1_frame:0:-1", relayLinks[2].Value.ParameterOverride);
            var triggerLinks = Entity(result, 30).Connections;
            Assert.Equal("1", triggerLinks[0].Value.TargetEntityNameOrClass);
            Assert.Equal("9", triggerLinks[1].Value.TargetEntityNameOrClass);
            // A parameter override that is a whole entity name is replaced like a target.
            Assert.Equal("1", triggerLinks[1].Value.ParameterOverride);

            // Ignored, excluded and wildcard-covered names stay.
            Assert.Equal("", Entity(result, 20).GetKeyValue("parentname"));
            // "!player" is in SpecVals.ignorednames, so it stays as the filtername.
            Assert.Equal("!player", Entity(result, 50).GetKeyValue("filtername"));
            // landmark1 is expected to keep its name, as names of excluded classes are not
            // collected.
            Assert.Equal("landmark1", Entity(result, 70).GetName());
            Assert.Equal("lamp*", relayLinks[1].Value.TargetEntityNameOrClass);
            Assert.Equal("lamp1", Entity(result, 40).GetName());
            Assert.Equal("lamp2", Entity(result, 41).GetName());
            Assert.Equal("prop*", Entity(result, 80).GetKeyValue("template01"));
            Assert.Equal("prop1", Entity(result, 90).GetName());
        }

        [Fact]
        public void RepositionsNonpositionalEntitiesUnlessNorepos()
        {
            var kept = CopyMap("kept.vmf");

            // "-norepos" applies to the files after it: test.vmf before it is repositioned and
            // kept.vmf after it is not; giving it twice only prints a warning.
            var output = RunMain(map, "-norepos", "-norepos", kept);

            Assert.Contains("-norepos parameter passed multiple times! [NON-FATAL]", output);
            Assert.Contains("Done \"kept.vmf\".", output);
            var moved = ReadOutput("test_omni.vmf");
            // Entities 10, 50 and 60 end at 0 0 0 here, while the same entities in kept_omni.vmf
            // keep other origins.
            Assert.Equal("0 0 0", Entity(moved, 10).Origin.ToString());
            Assert.Equal("0 0 0", Entity(moved, 50).Origin.ToString());
            Assert.Equal("0 0 0", Entity(moved, 60).Origin.ToString());
            Assert.Equal("0 64 0", Entity(moved, 20).Origin.ToString());
            Assert.Equal("64 64 64", Entity(moved, 40).Origin.ToString());
            var notMoved = ReadOutput("kept_omni.vmf");
            Assert.Equal("128 0 0", Entity(notMoved, 10).Origin.ToString());
            Assert.Equal("32 32 32", Entity(notMoved, 50).Origin.ToString());
            Assert.Equal("16 16 16", Entity(notMoved, 60).Origin.ToString());
        }

        [Fact]
        public void ReportsMissingAndEmptyMapsAndGoesOn()
        {
            var missing = Path.Combine(folder, "missing.vmf");
            var empty = Path.Combine(folder, "empty.vmf");
            File.WriteAllText(empty, "");

            // The failing paths come first to show that each bad file is reported and the map
            // after them is still processed.
            var output = RunMain(missing, empty, map);

            Assert.Contains(missing + " does not exist.", output);
            Assert.Contains(empty + " contains no entities.", output);
            // An empty map gets no output file.
            Assert.False(File.Exists(Path.Combine(folder, "empty_omni.vmf")));
            Assert.Contains("Warning! Wildcards in addoutput not yet supported and produce improper output!", output);
            Assert.Contains("Done \"test.vmf\".", output);
            Assert.True(File.Exists(Path.Combine(folder, "test_omni.vmf")));
        }

        [Fact]
        public void WildcmpMatchesStarAndQuestionMark()
        {
            // The text ends with w on the star, and the trailing-star loop skips it, so w reaches
            // the pattern's length.
            Assert.True(Wildcard.wildcmp("lamp*", "lamp"));
            // The first star widens past "a" and "m" until "p" matches at text index 3; the second
            // star then widens past "_top" until "1" matches the last character.
            Assert.True(Wildcard.wildcmp("l*p*1", "lamp_top1"));
            Assert.True(Wildcard.wildcmp("lamp?", "lamp1"));
            // The text runs out with w on "?", which the trailing loop skips only for stars, so w
            // stops one short of the pattern's length.
            Assert.False(Wildcard.wildcmp("lamp?", "lamp"));
            Assert.False(Wildcard.wildcmp("lamp?", "lamp12"));
            Assert.False(Wildcard.wildcmp("door*", "lamp1"));
            // Characters other than wildcards must be equal with case counting, so "L" and "l"
            // differ.
            Assert.False(Wildcard.wildcmp("Lamp1", "lamp1"));
        }
    }
}
