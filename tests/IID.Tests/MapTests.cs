/*
 * Reads map text through CTokenReader into a ValveMap and writes it back with ToStream, checking
 * field values, the exact text written, and that a second read and write gives the same text. Read
 * and Write are the two halves the map tests go through: Read builds a token reader over UTF-8
 * bytes and fills the ValveMap class by name, and Write writes from indentation zero into memory.
 * One test runs the tokenizer alone to check how it splits text and what its last progress report
 * is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using KeyValueFormatterExample;
using Xunit;

namespace IID.Tests
{
    public class MapTests
    {
        private static CTokenReader Tokens(string text, BackgroundWorker worker)
        {
            // The reader's progress is the MemoryStream's position against its length, so any text
            // gives a defined percentage; empty text gives 100.
            return new CTokenReader(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))), worker);
        }

        private static ValveMap Read(string text)
        {
            // WorkerReportsProgress must be true, because BackgroundWorker.ReportProgress throws
            // InvalidOperationException otherwise, and the tokenizer reports at least once, before
            // its first token.
            return (ValveMap)ValveMap.FromTokenreader(Tokens(text, new BackgroundWorker { WorkerReportsProgress = true }), "ValveMap");
        }

        private static string Write(ValveMap map)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            map.ToStream(writer, 0);
            // StreamWriter buffers its text, so without Flush the memory stream could still lack
            // the end of the map when it is copied out.
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        [Fact]
        public void ReadsEveryBlockAndWritesTheSameTextAgain()
        {
            // Map numbers use a dot whatever the machine's culture.
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so culture-bound formatting would write "0,25"
            // and fail the uaxis check below; the finally puts the culture back for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ReadsAndWritesTestMap();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        private void ReadsAndWritesTestMap()
        {
            var map = Read(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "test.vmf")));

            Assert.Equal(400, map.VersionInfo.EditorVersion);
            Assert.Equal("Lights", map.VisGroups.VisGroup[0].VisGroup[0].Name);
            Assert.Equal(64, map.ViewSettings.nGridSpacing);
            Assert.Equal("sky_day01_01", map.World.SkyName);
            Assert.Equal(new KeyValuePair<string, string>("comment", "IID test map"), Assert.Single(map.World.KeyValues));
            var side = map.World.Solid[0].Side[0];
            Assert.Equal("DEV/DEV_MEASUREGENERIC01", side.Material);
            Assert.Equal(0.25f, side.UAxis.s);
            Assert.Equal(2, side.DispInfo.Power);
            Assert.Equal("0 2.5 4 2.5 0", side.DispInfo.Distances[0].Value);
            // Allowed_Verts is a list of pairs whose keys are the key tokens inside its block,
            // here "10".
            Assert.Equal("10", side.DispInfo.Allowed_Verts[0].Key);
            Assert.Equal(6, map.World.Hidden[0].Solid[0].Editor.GroupId);
            Assert.Equal(6, map.World.Group[0].ID);
            Assert.Equal(11, map.Entity.Count);
            var relay = map.Entity[0];
            Assert.Equal("logic_relay", relay.Classname);
            Assert.Equal(2, relay.SpawnFlags);
            Assert.Equal("relay1", relay.GetName());
            Assert.Equal(128f, relay.Origin.x);
            Assert.Equal("OnTrigger", relay.Connections[1].Key);
            Assert.Equal(0.5f, relay.Connections[1].Value.TriggerDelay);
            Assert.Equal("[0 500]", relay.Editor.LogicalPos);
            Assert.Equal(22, map.Entity[1].Solid[0].Side[0].ID);
            Assert.Equal(-512f, map.Cameras.Camera[0].Position.y);
            Assert.Equal(1024f, Assert.Single(map.Cordon).Maxs.x);

            var written = Write(map);
            // The written text must not contain "cordons", even though a cordon was read.
            Assert.DoesNotContain("cordons", written);
            Assert.Contains("\"uaxis\" \"[1 0 0 0] 0.25\"", written);
            Assert.Contains("\"OnTrigger\" \"lamp*,TurnOn,,0.5,-1\"", written);
            // Writing the reread text must give the same text again, so the writer's output is
            // itself valid input for the reader.
            Assert.Equal(written, Write(Read(written)));

            // A pair read from empty text holds null and is written back empty.
            Assert.Contains("\"OnTrigger\" \"\"", Write(Read("entity\n{\nconnections\n{\n\"OnTrigger\" \"\"\n}\n}\n")));
        }

        [Fact]
        public void TokenizerSplitsBracesQuotedStringsAndBareWords()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var progress = new List<int>();
            worker.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
            var reader = Tokens("entity{\"message\" \"two  words\"\n\t\"target\" \"\"}bare\"q\"", worker);

            var tokens = new List<string>();
            // Peeking must not consume: the loop's first ReadToken still returns "entity".
            Assert.Equal("entity", reader.PeekToken());
            string token;
            while ((token = reader.ReadToken()) != null)
            {
                tokens.Add(token);
            }

            // The empty quoted value comes back as "" rather than null, so it does not end the
            // loop; "bare" stops at the quote, and the double space inside quotes is kept.
            Assert.Equal(new[] { "entity", "{", "message", "two  words", "target", "", "}", "bare", "q" }, tokens);
            // At the end the stream's position equals its length, so the last report is 100.
            Assert.Equal(100, progress[progress.Count - 1]);
        }

        [Fact]
        public void KeysNoFieldTakesGoToKeyValuesAndUnknownBlocksAreSkipped()
        {
            // The unknown block holds a nested entity block, which a plain node reads past, so it
            // is not added to map.Entity.
            var map = Read("versioninfo\n{\n\"editorversion\" \"400\"\n\"unknown\" \"1\"\n}\nentity\n{\n\"id\" \"5\"\n\"message\" \"hi\"\n\"solid\" \"6\"\nunknown\n{\n\"id\" \"7\"\nentity\n{\n}\n}\n\"targetname\" \"a\"\n}\n");

            Assert.Equal(400, map.VersionInfo.EditorVersion);
            var entity = Assert.Single(map.Entity);
            Assert.Equal(5, entity.ID);
            // "solid" names a list-of-blocks field but carries a plain value, so it goes to
            // KeyValues and the list stays null.
            Assert.Null(entity.Solid);
            // KeyValues keeps file order, with targetname after the skipped block.
            Assert.Equal(new[] { "message", "solid", "targetname" }, entity.KeyValues.ConvertAll(kv => kv.Key));
            Assert.Equal("6", entity.GetKeyValue("solid"));
            Assert.Equal("a", entity.GetName());
        }
    }
}
