using Microsoft.Data.SqlClient;
using System;

namespace TableFill
{
    class Program
    {
        /// <summary>
        /// Empties dbo.ControlEvent, then writes 64 test switching entries through one reused
        /// insert command.
        /// </summary>
        static void Main()
        {
            // Just to make the console output look nice...
            {
                Console.BackgroundColor = ConsoleColor.Blue;
                Console.ForegroundColor = ConsoleColor.White;
            }
            Console.Clear();

            // For debug purposes, drop any old data...
            SqlConnection    dbConnection = new(Environment.GetEnvironmentVariable("TABLEFILL_CONNECTION") ?? "Server = sqlhost.example; Database = ep5BAStest; Integrated Security = SSPI; TrustServerCertificate = true");
                             dbConnection.Open();
            // TRUNCATE empties the whole table and fails if a foreign key references it.
            string           queryString  = "truncate table dbo.ControlEvent;";
            SqlCommand       mySqlCommand = new(queryString, dbConnection);
                             mySqlCommand.ExecuteNonQuery();

            // Create a parameterize INSERT command that we can reuse while entering records into the ControlEvents table... 
            queryString  = "INSERT INTO dbo.ControlEvent (recipeID, channelNmbr, doDayOfWeek, earlyBound, laterBound, whenEntered, whenEdited, enteredBy, editedBy, digitalValue, notes, status) VALUES(@recipeID, @channelNmbr, @doDayOfWeek, @earlyBound, @laterBound, @whenEntered, @whenEdited, @enteredBy, @editedBy, @digitalValue, @notes, @status)";
            SqlCommand commandInsert = new(queryString, dbConnection);

            // Call a helper routine that finishes off the job...
            int           recipe         = 1;
            int           channelNumbers = 0;
                          // Channels start at 0 for recipe 1.
                          EnterControlEvents(recipe, channelNumbers, commandInsert);

            // Just a little housecleaning and the round is over...
            dbConnection.Close();
            Console.WriteLine("Program ends here...\nHave a nice day . . . somewhere else.");
        }

        /// <summary>
        /// Adds all twelve parameters to the command once, then the loop only changes their values.
        /// </summary>
        static void EnterControlEvents(int recipeID, int channelNmbr, SqlCommand command)
        {
            // Compose the TimeOnly object that everything is going to be based on...
            byte         DayOfWeek      = (byte)(((int)DateTime.Now.DayOfWeek) + 1);
            TimeSpan     delta          = TimeSpan.FromSeconds(15);
            // TimeOnly.Add wraps past midnight, so a start just before midnight becomes a time
            // early in the morning.
            TimeOnly     timeOfDay      = TimeOnly.FromDateTime(DateTime.Now).Add(delta);
            TimeOnly     earlyBound     = timeOfDay;
            TimeOnly     laterBound     = timeOfDay;
            TimeSpan     increment      = TimeSpan.FromMilliseconds(125);

            // A few other parameters to round things off...
            DateTime     now            = DateTime.Now;
            DateTime     WhenEntered    = now;
            DateTime     WhenEdited     = now;
            int          EnteredBy      = 1;
            int          EditedBy       = 1;
            byte         digitalValue   = 1;
            string       notes          = "Test entry";
            byte         status         = 1;

            // Now we can set the parameter values for the first entry in our database...
            command.Parameters.AddWithValue("@recipeID",         recipeID);
            command.Parameters.AddWithValue("@channelNmbr",      channelNmbr);
            command.Parameters.AddWithValue("@doDayOfWeek",      DayOfWeek);
            command.Parameters.AddWithValue("@earlyBound",       earlyBound);
            command.Parameters.AddWithValue("@laterBound",       laterBound);
            command.Parameters.AddWithValue("@whenEntered",      WhenEntered);
            command.Parameters.AddWithValue("@whenEdited",       WhenEdited);
            command.Parameters.AddWithValue("@enteredBy",        EnteredBy);
            command.Parameters.AddWithValue("@editedBy",         EditedBy);
            command.Parameters.AddWithValue("@digitalValue",     digitalValue);
            command.Parameters.AddWithValue("@notes",            notes);
            command.Parameters.AddWithValue("@status",           status);

            // Write it to the database
            command.ExecuteNonQuery();

            // We can let time run amok and then
            // change the only things that really need to be changed before writing it to the database...
            for (int i = 1; i < 64; i++)
            {
                // Change the channel number every other time through the loop...
                if (i % 2 == 0)
                {
                    // Pre-increment, so the channel moves before this entry is written: entries 0
                    // and 1 use channel 0, entries 2 and 3 channel 1, and entry 63 channel 31.
                    command.Parameters["@channelNmbr"].Value = ++channelNmbr;
                }

                // Switch from ON to OFF and vice versa...
                digitalValue = digitalValue switch
                {
                    1 => 0,
                    0 => 1,
                    _ => digitalValue
                };
                // Values alternate starting from ON: 1, 0, 1, … so the last of the 64 entries is
                // 0.
                command.Parameters["@digitalValue"].Value = digitalValue;

                // Now we can update the earlyBound and laterBound
                earlyBound = earlyBound.Add(increment);
                // Both bounds are equal, so every window has zero width.
                laterBound = earlyBound;

                command.Parameters["@earlyBound"].Value = earlyBound;
                command.Parameters["@laterBound"].Value = laterBound;

                // We'll keep it simple for the recipeID...
                command.Parameters["@recipeID"].Value = recipeID;

                // Write it to the database...
                command.ExecuteNonQuery();
            }

            // Let everyone know what we've done...
            Console.WriteLine("All entries have been written to the database.\n");

            return;
        }
    }
}
