/*
 * Reads each VMF file named on the command line, replaces entity names with sequential numbers,
 * and writes the result beside the input with "_omni.vmf" in place of its last four characters.
 * For each file, Main parses the map and can move entities of listed classes to the origin. It
 * then builds one table from lowercased name values to numbers and drops table entries covered by
 * wildcard names. Only after that does it rewrite key values and I/O connections from the table.
 * Arguments are handled in order, so "-norepos" affects only the files after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using KeyValueFormatterExample;
using System.ComponentModel;

namespace IID
{
    class Program
    {
        /// <summary>
        /// Each argument is handled on its own. A path that exists is read, rewritten and saved;
        /// the flag turns off repositioning for later paths; anything else is reported in red and
        /// skipped. Each file gets a fresh table and counter, so numbers restart at "0" for every
        /// map.
        /// </summary>
        static void Main(string[] args)
        {
            // These are copied into new lists so this run can extend them without touching the
            // shared ones. They hold the keys whose values are names to replace, the values left
            // as written, and the entity classes never entered in the table.
            var localkvs = new List<string>(Evrivo.SpecVals.namekvs); //add things here that you want adding to the key value replace list
            var localignorednames = new List<string>(Evrivo.SpecVals.ignorednames); //add things here that you want to not be obfuscated
            var localexcepted = new List<string>(Evrivo.SpecVals.excludedents); //add things here that you dont want to have obfuscated, and you dont want to search for which values they are named after.
            bool norepos = false;

            Console.Title = "Infinite Improbability Drive";
            if (args.Length == 0)
            {
                Console.WriteLine("You must drag input VMF files onto this program or pass them via command line.\n\nIf you do not want entities whose position does not affect their functioning moved then pass the \"-norepos\" parameter BEFORE the file. Files passed before the parameter will not be affected by it!");
            }
            else
            {
                foreach (var file in args)
                {
                    // An argument is checked against the flag, in any case, only when it isn't an
                    // existing file, so a file actually named "-norepos" would be processed as a
                    // map.
                    if (!File.Exists(file))
                    {
                        if (file.ToLower() != "-norepos")
                        {
                            using (ConsoleColorExtensions.AsForeground(ConsoleColor.Red))
                            {
                                Console.WriteLine(file + " does not exist.");
                            }
                            continue;
                        }
                        else
                        {
                            if (norepos)
                            {
                                using (ConsoleColorExtensions.AsForeground(ConsoleColor.Red))
                                {
                                    Console.WriteLine("-norepos parameter passed multiple times! [NON-FATAL]");
                                }
                            }
                            norepos = true;
                            continue;
                        }
                    }
                    // The reader is closed as soon as parsing ends, before the output file for the
                    // same map is created.
                    var vmf = new StreamReader(new FileStream(file, FileMode.Open));
                    var worker = new BackgroundWorker();
                    worker.WorkerReportsProgress = true;
                    var tokenreader = new CTokenReader(vmf, worker);

                    var map = (ValveMap)ValveMap.FromTokenreader(tokenreader, "ValveMap");

                    vmf.Close();
                    vmf.Dispose();

                    var replacementDict = new Dictionary<string, string>();
                    int counter = 0;

                    if (map.Entity == null || map.Entity.Count == 0)
                    {
                        using (ConsoleColorExtensions.AsForeground(ConsoleColor.Red))
                        {
                            Console.WriteLine(file + " contains no entities.");
                        }
                        continue;
                    }

                    // Runs unless the flag appeared earlier on the command line.
                    if (!norepos)
                    {
                        RepositionNonpositionalEntities(ref map.Entity);
                    }

                    // The whole table is built before any rewriting, so a connection can name an
                    // entity that appears later in the list and still get its number.
                    foreach (var ent in map.Entity)
                    {
                        CreateEntityDict(ent, ref replacementDict, localexcepted, localignorednames, ref counter, localkvs);
                    }

                    // Wildcard entries are pruned after the table is complete and before
                    // rewriting, so any name they cover is no longer in the table and keeps its
                    // written form.
                    foreach (var ent in map.Entity)
                    {
                        ProcessDictWildCards(ref replacementDict);
                    }

                    ProcessIOWildCards(ref replacementDict, map.Entity);

                    for (int i = 0; i < map.Entity.Count; i++)
                    {
                        // Entities with no key values skip the value step, but their connections
                        // are still rewritten.
                        if (map.Entity[i].KeyValues != null && map.Entity[i].KeyValues.Count != 0)
                        {
                            //used to pass back in
                            var mapEnt = map.Entity[i];
                            // A list element can't be passed by ref, so the entity goes through a
                            // local and is then stored back.
                            ObfuscateEntity(ref mapEnt, replacementDict, i);
                            map.Entity[i] = mapEnt;
                        }
                        
                        if (map.Entity[i].Connections != null)
                        {
                            ObfuscateEntityIO(ref map.Entity[i].Connections, replacementDict);
                        }
                    }

                    // The last four characters, expected to be ".vmf", are replaced, so
                    // "maps\test.vmf" becomes "maps\test_omni.vmf"; an existing output file is
                    // overwritten.
                    var fileOut = new StreamWriter(new FileStream(file.Substring(0, file.Length - 4) + "_omni.vmf", FileMode.Create));
                    map.ToStream(fileOut, 0);
                    fileOut.Flush();
                    fileOut.Dispose();
                    using (ConsoleColorExtensions.AsForeground(ConsoleColor.Green))
                    {
                        Console.WriteLine("Done \"" + new FileInfo(file).Name + "\".");
                    }
                }
            }
            
            // Waits for a key so the console stays open when files were dropped onto the program.
            Console.ReadKey(true);
        }

        /// <summary>
        /// Removes every replacement whose name is matched by a wildcard target of an I/O connection, so that wildcard targets keep matching.
        /// </summary>
        /// <param name="dictRepls"></param>
        /// <param name="entList"></param>
        static void ProcessIOWildCards(ref Dictionary<string, string> dictRepls, List<ValveMap.EntityInstance> entList)
        {
            // Matches are gathered first because removing from the dictionary while enumerating it
            // would throw.
            var removelist = new List<KeyValuePair<string, string>>();

            foreach (var entity in entList)
            {
                if (entity.Connections != null)
                {
                    foreach (var con in entity.Connections)
                    {
                        foreach (var kv in dictRepls)
                        {
                            // A link target holding "*" is used as the pattern and each
                            // replacement key as the candidate name.
                            if (con.Value.TargetEntityNameOrClass.Contains("*") && Wildcard.wildcmp(con.Value.TargetEntityNameOrClass.ToLower(), kv.Key))
                            {
                                // The same entry can be added once for each matching connection;
                                // the extra Remove calls find no key and do nothing.
                                removelist.Add(kv);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < removelist.Count; i++)
            {
                dictRepls.Remove(removelist[i].Key);
            }
        }

        /// <summary>
        /// Repositions all nonpositional entities to the same point.
        /// </summary>
        /// <param name="list"></param>
        static void RepositionNonpositionalEntities(ref List<ValveMap.EntityInstance> list)
        {
            var unnecessaryOrigin = new List<string>()
            {
                "math_counter",
                "point_clientcommand",
                "point_servercommand",
                "game_end",
                "game_player_equip",
                "game_player_team",
                "game_score",
                "game_ragdoll_manager",
                "game_weapon_manager",
                "ai_relationship",
                "point_easteregg",
                "point_anglesensor",
                "ai_goal_lead_weapon",
                "ai_goal_lead",
                "ai_script_conditions",
                "ai_goal_lead",
                "water_lod_control",
                "color_correction",
                "env_tonemap_controller"
            };

            foreach (var entity in list)
            {
                // Besides the listed classes, any class beginning with "logic_" or "filter_", such
                // as "logic_relay" or "filter_activator_name", is moved, whatever its case.
                if (entity.GetClassName().ToLower().StartsWith("logic_") || entity.GetClassName().ToLower().StartsWith("filter_") || unnecessaryOrigin.Contains(entity.GetClassName().ToLower()))
                {
                    // A new vector is made for each entity, so no two entities share one origin
                    // object.
                    var vec = new ValveMap.VectorClass(); //point 0,0,0
                    vec.x = 0;
                    vec.y = 0;
                    vec.z = 0;

                    entity.Origin = vec;
                }
            }
        }

        /// <summary>
        /// Removes every replacement whose name is matched by a wildcard name in the replacement list.
        /// </summary>
        /// <param name="dictRepls"></param>
        static void ProcessDictWildCards(ref Dictionary<string, string> dictRepls)
        {
            // Pattern keys are gathered in a first pass because the dictionary can't be changed
            // while it is enumerated; each "?" in a pattern becomes a double quote before
            // matching.
            var wildkeys = new List<string>();
            foreach (var kv in dictRepls)
            {
                if (kv.Key.Contains("*"))
                {
                    wildkeys.Add(kv.Key.ToLower().Replace("?", "\""));
                }
            }

            // Keys are already lowercase from the table builder, so the lowercased names removed
            // here are the stored keys. A name matched by several patterns is removed once, and
            // the later Remove calls do nothing.
            var removelist = new List<string>();
            foreach (var kv in dictRepls)
            {
                foreach (var wck in wildkeys)
                {
                    if (Wildcard.wildcmp(wck, kv.Key.ToLower()))
                    {
                        removelist.Add(kv.Key.ToLower());
                    }
                }

                kv.Value.Replace("\"", "?");
            }

            foreach (var key in removelist)
            {
                dictRepls.Remove(key);
            }
        }

        /// <summary>
        /// Adds every name-bearing value of one entity to the table, numbered from counter. A value
        /// already present keeps its first number, so all spellings of a name in any case share one
        /// number. Example: with counter 4, targetname "Door1" adds "door1" -&gt; "4" and counter
        /// becomes 5; a later "DOOR1" under a name key adds nothing.
        /// </summary>
        static void CreateEntityDict(ValveMap.EntityInstance entity, ref Dictionary<string, string> dictRepls, List<string> blockedEnts, List<string> blockedValues, ref int counter, List<string> nameKeys)
        {
            if (entity.KeyValues == null)
            {
                return;
            }
            for (int i = 0; i < entity.KeyValues.Count; i++)
            {
                if (!dictRepls.ContainsKey(entity.KeyValues[i].Value.ToLower()))
                {
                    // Entities of an excluded class add nothing here, but their values are still
                    // replaced later if another entity entered the same name.
                    if (!blockedEnts.Contains(entity.GetClassName().ToLower()))
                    {
                        if (!blockedValues.Contains(entity.KeyValues[i].Value.ToLower()))
                        {
                            // Only values under keys listed in nameKeys enter the table, and the
                            // key is matched in lowercase.
                            if (nameKeys.Contains(entity.KeyValues[i].Key.ToLower()))
                            {
                                //fix choograph$0 - in logics
                                if (entity.KeyValues[i].Value == "0" && entity.KeyValues[i].Key.ToLower().StartsWith("cpoint"))
                                {
                                    continue;
                                }
                                dictRepls.Add(entity.KeyValues[i].Value.ToLower(), counter++.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every key value whose whole lowercased text is a table key with that key's
        /// number.
        /// </summary>
        static void ObfuscateEntity(ref ValveMap.EntityInstance entity, Dictionary<string, string> dictRepls, int index)
        {
            // Changes are collected and applied after the loop because SetKeyValue removes and
            // appends entries in the list being walked. Each replaced entry ends up last in the
            // list, under its lowercased key.
            var toPass = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < entity.KeyValues.Count; i++)
            {
                string replace;
                if (dictRepls.ContainsKey(entity.KeyValues[i].Value.ToLower()))
                {
                    if (!dictRepls.TryGetValue(entity.KeyValues[i].Value.ToLower(), out replace))
                    {
                        using (ConsoleColorExtensions.AsForeground(ConsoleColor.Red))
                        {
                            Console.WriteLine(entity.KeyValues[i].Value + " failed to be obfuscated.");
                        }
                    }
                    toPass.Add(new KeyValuePair<string, string>(entity.KeyValues[i].Key.ToLower(), replace));
                    
                }
            }

            foreach (var key in toPass)
            {
                entity.SetKeyValue(key.Key, key.Value);
            }
        }

        /// <summary>
        /// The target and the parameter are replaced only when their whole text is a table key.
        /// Connections are objects, so setting their fields through the pair changes the map
        /// itself.
        /// </summary>
        static void ObfuscateEntityIO(ref List<KeyValuePair<string, ValveMap.EntityInstance.IOConnectionClass>> io, Dictionary<string, string> dictRepls)
        {
            foreach (var iocon in io)
            {
                string replace;
                if (dictRepls.ContainsKey(iocon.Value.TargetEntityNameOrClass.ToLower()))
                {
                    dictRepls.TryGetValue(iocon.Value.TargetEntityNameOrClass.ToLower(), out replace);
                    iocon.Value.TargetEntityNameOrClass = replace;
                }
                if (dictRepls.ContainsKey(iocon.Value.ParameterOverride.ToLower()))
                {
                    dictRepls.TryGetValue(iocon.Value.ParameterOverride.ToLower(), out replace);
                    iocon.Value.ParameterOverride = replace;
                }

                // Link parameters that add outputs contain names inside longer text, so each word
                // between spaces and colons that is a name in the table, in any case, is replaced
                // in one pass.
                if (iocon.Value.TargetEntityInput.ToLower() == "addoutput" && iocon.Value.ParameterOverride != null)
                {
                    // The warning doesn't stop the replacement below.
                    if (iocon.Value.ParameterOverride.Contains("*"))
                    {
                        using (ConsoleColorExtensions.AsForeground(ConsoleColor.Red))
                        {
                            Console.WriteLine("Warning! Wildcards in addoutput not yet supported and produce improper output!");
                        }
                    }

                    // Example: with "door1" -> "3", the parameter "OnTrigger door1:Open::0:-1"
                    // becomes "OnTrigger 3:Open::0:-1".
                    iocon.Value.ParameterOverride = Regex.Replace(iocon.Value.ParameterOverride, @"[^\s:]+", m => dictRepls.ContainsKey(m.Value.ToLower()) ? dictRepls[m.Value.ToLower()] : m.Value);
                }
            }
        }
    }
}
