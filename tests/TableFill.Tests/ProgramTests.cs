using SqlServer;
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace TableFill.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainEmptiesControlEventThenWrites64SwitchingEntries()
        {
            // Port 0 lets the listener pick a free port, which the server exposes as Port.
            Server                           server = new(0, AppContext.BaseDirectory + "ControlEvent.sql");
            List<Dictionary<string, object>> rows   = server.Tables["dbo.ControlEvent"];
                                             rows.Add(new() { ["notes"] = "old row" });
            Environment.SetEnvironmentVariable("TABLEFILL_CONNECTION", $"Server=127.0.0.1,{server.Port};Database=ep5BAStest;User ID=tablefill;Password=tablefill;Encrypt=false");

            // Passing no arguments needs an entry point without parameters.
            Assembly.Load("TableFill").EntryPoint.Invoke(null, null);

            Assert.Equal(64, rows.Count);
            for (int i = 0; i < 64; i++)
            {
                Assert.Equal(1,                        rows[i]["recipeID"]);
                // Rows pair up per channel: i=0 is channel 0 on, i=1 channel 0 off, i=2 channel 1
                // on.
                Assert.Equal(i / 2,                    rows[i]["channelNmbr"]);
                Assert.Equal((byte)(1 - i % 2),        rows[i]["digitalValue"]);
                Assert.Equal(rows[i]["earlyBound"],    rows[i]["laterBound"]);
                Assert.Equal("Test entry",             rows[i]["notes"]);
                Assert.Equal((byte)1,                  rows[i]["status"]);
                if (i > 0)
                {
                    // Entries are 125 ms apart, so the 64 entries span 63 × 125 = 7875 ms.
                    Assert.Equal(TimeSpan.FromMilliseconds(125), (TimeOnly)rows[i]["earlyBound"] - (TimeOnly)rows[i - 1]["earlyBound"]);
                }
            }
        }
    }
}
