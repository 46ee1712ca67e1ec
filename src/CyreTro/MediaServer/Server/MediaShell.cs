/*
 * Provides a text console for the media server: lines read from a TextReader are split into tokens
 * and routed through a two-level table of named commands that either call setters on the Engine or
 * ask watchers to print state to the TextWriter. The constructor fills every command table and
 * then creates the watchers through the watchable thread. Run reads lines and hands each token
 * list to that same thread, so command handlers, engine calls and watcher construction and
 * disposal all go through IWatchableThread.Execute. Dispose also tears the watchers down there,
 * and it depends on the constructor having assigned them first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Interactive shell that maps console words to engine operations; one instance owns one
    /// reader/writer pair and the watchers that report engine state to that writer.
    /// </summary>
    public class MediaShell : IMediaShell, IDisposable
    {
        /// <summary>
        /// Builds all dispatch tables before any input can arrive, then creates watchers bound to
        /// engine state objects, each writing to aWriter.
        /// </summary>
        public MediaShell(IWatchableThread aWatchableThread, Engine aEngine, TextReader aReader, TextWriter aWriter)
        {
            // input/output for console
            iWatchableThread = aWatchableThread;
            iEngine = aEngine;
            iReader = aReader;
            iWriter = aWriter;

            // build commands
            iCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iCommands.Add("help", CommandHelp);
            iCommands.Add("db", CommandDatabase);
            iCommands.Add("f", CommandFolder);
            iCommands.Add("ma", CommandMediaApp);
            iCommands.Add("it", CommandItunes);
            iCommands.Add("sn", CommandSubnet);
            iCommands.Add("http", CommandHttp);
            iCommands.Add("log", CommandLog);
            iCommands.Add("fn", CommandFriendlyName);
            iCommands.Add("va", CommandVariousArtists);
            iCommands.Add("lang", CommandLanguage);
            iCommands.Add("exit", CommandExit);

            // Second-level tables follow one per command group; each group handler looks up its
            // own first token in its table, with the same fallbacks to help and "not recognised".
            iDatabaseCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iDatabaseCommands.Add("help", CommandDatabaseHelp);
            iDatabaseCommands.Add("tree", CommandDatabaseTree);
            iDatabaseCommands.Add("enable", CommandDatabaseEnable);
            iDatabaseCommands.Add("disable", CommandDatabaseDisable);

            iFolderCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iFolderCommands.Add("help", CommandFolderHelp);
            iFolderCommands.Add("show", CommandFolderShow);
            iFolderCommands.Add("add", CommandFolderAdd);
            iFolderCommands.Add("remove", CommandFolderRemove);

            iMediaAppCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iMediaAppCommands.Add("help", CommandMediaAppHelp);
            iMediaAppCommands.Add("show", CommandMediaAppShow);
            iMediaAppCommands.Add("enable", CommandMediaAppEnable);
            iMediaAppCommands.Add("disable", CommandMediaAppDisable);
            iMediaAppCommands.Add("refresh", CommandMediaAppRefresh);

            iItunesCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iItunesCommands.Add("help", CommandItunesHelp);
            iItunesCommands.Add("show", CommandItunesShow);
            iItunesCommands.Add("enable", CommandItunesEnable);
            iItunesCommands.Add("disable", CommandItunesDisable);
            iItunesCommands.Add("refresh", CommandItunesRefresh);

            iSubnetCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iSubnetCommands.Add("help", CommandSubnetHelp);
            iSubnetCommands.Add("show", CommandSubnetShow);
            iSubnetCommands.Add("select", CommandSubnetSelect);

            iHttpCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iHttpCommands.Add("help", CommandHttpHelp);
            iHttpCommands.Add("show", CommandHttpShow);
            iHttpCommands.Add("set", CommandHttpSet);

            // Unlike the other groups, this table has no "help" entry, so "lang help" prints
            // "Command not recognised"; a bare "lang" still lists "sort" and "avail".
            iLanguageCommands = new Dictionary<string, Action<IEnumerable<IToken>>>();
            iLanguageCommands.Add("sort", CommandLanguageSortCulture);
            iLanguageCommands.Add("avail", CommandLanguageAvailableSortCultures);

            // create watchers on main thread
            iWatchableThread.Execute(() =>
            {
                // The watcher fields are assigned only inside this lambda, so they are set only
                // once Execute has run it; the show commands and Dispose dereference them.
                iMediaAppsEnabledWatcher = new MediaShellEnabledWatcher(iWriter, "Media Apps", iEngine.MediaAppsEnabled);
                iDatabaseEnabledWatcher = new MediaShellEnabledWatcher(iWriter, "Database", iEngine.BrowseTreeEnabled);
                iMediaAppWatcher = new MediaShellMediaAppWatcher(iWriter, iEngine.MediaApps);
                iItunesWatcher = new MediaShellItunesWatcher(iWriter, iEngine.ItunesStatus);
                iSubnetWatcher = new MediaShellSubnetWatcher(iWriter, iEngine.UpnpSubnets);
                iHttpWatcher = new MediaShellPortWatcher(iWriter, "http", iEngine.HttpPort);
                iFolderWatcher = new MediaShellFolderWatcher(iWriter, iEngine.Folders);
                iFriendlyNameWatcher = new MediaShellStringWatcher(iWriter, "Friendly name", iEngine.FriendlyName);
                iVariousArtistsWatcher = new MediaShellStringWatcher(iWriter, "Various artists text", iEngine.VariousArtistsText);
            });
        }

        /// <summary>
        /// Shared reply for an unknown word at any level of dispatch.
        /// </summary>
        private void WriteCommandNotRecognised()
        {
            WriteLine("Command not recognised");
        }

        /// <summary>
        /// Entry point for one tokenised line. An empty token list lists the top-level commands;
        /// otherwise the first token chooses the handler, and the remaining tokens, with the
        /// command word dropped, are passed on unevaluated as a lazy Skip(1) sequence.
        /// </summary>
        private void Command(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iCommands);
            }
        }

        /// <summary>
        /// Prints the keys of the given table as a comma-separated list; any table can be passed,
        /// which is how each group shows its own sub-commands.
        /// </summary>
        private void Help(IDictionary<string, Action<IEnumerable<IToken>>> aCommands)
        {
            // list the available commands
            WriteLine("Available commands: {0}", string.Join(", ", aCommands.Keys));
        }

        /// <summary>
        /// Reached by typing "help"; an empty line gives the same output through Command.
        /// </summary>
        private void CommandHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iCommands);
        }

        /// <summary>
        /// All remaining tokens are rejoined with single spaces, so "fn Living Room" sends "Living
        /// Room". No tokens sends an empty string rather than leaving the name unchanged.
        /// </summary>
        private void CommandFriendlyName(IEnumerable<IToken> aTokens)
        {
            var tokens = aTokens.ToList();

            iEngine.SetFriendlyName(tokens.Count == 0 ? "" : string.Join(" ", from x in aTokens select x.Value));
        }

        /// <summary>
        /// Same joining rule as the friendly name: the words after "va" become the text, and a bare
        /// "va" sends an empty string.
        /// </summary>
        private void CommandVariousArtists(IEnumerable<IToken> aTokens)
        {
            var tokens = aTokens.ToList();

            iEngine.SetVariousArtistsText(tokens.Count == 0 ? "" : string.Join(" ", from x in aTokens select x.Value));
        }

        /// <summary>
        /// Only sets the flag; Run reads it at the top of its loop and stops before the next
        /// ReadLine.
        /// </summary>
        private void CommandExit(IEnumerable<IToken> aTokens)
        {
            iExit = true;
        }

        /// <summary>
        /// Dumps every entry returned by Log.Read in order. The millisecond part is zero-padded to
        /// three digits, so 7 ms prints as ".007", and the type is left-aligned in a 16-character
        /// column to line up the messages.
        /// </summary>
        private void CommandLog(IEnumerable<IToken> aTokens)
        {
            // write all log entries
            foreach (var log in Log.Read())
            {
                WriteLine("{0} {1}.{2:D3}   {3,-16} {4}", log.Timestamp.ToShortDateString(), log.Timestamp.ToLongTimeString(), log.Timestamp.Millisecond, log.Type, log.Message);
            }
        }

        /// <summary>
        /// Dispatches "db" sub-commands through iDatabaseCommands; a bare "db" lists them.
        /// </summary>
        private void CommandDatabase(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iDatabaseCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iDatabaseCommands);
            }
        }

        private void CommandDatabaseHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iDatabaseCommands);
        }

        private void CommandDatabaseTree(IEnumerable<IToken> aTokens)
        {
        }

        /// <summary>
        /// Switches the engine's browse tree on; the change is reported by iDatabaseEnabledWatcher,
        /// which was built from BrowseTreeEnabled.
        /// </summary>
        private void CommandDatabaseEnable(IEnumerable<IToken> aTokens)
        {
            iEngine.SetBrowseTreeEnabled(true);
        }

        private void CommandDatabaseDisable(IEnumerable<IToken> aTokens)
        {
            iEngine.SetBrowseTreeEnabled(false);
        }

        /// <summary>
        /// Dispatches "f" sub-commands through iFolderCommands; a bare "f" lists them.
        /// </summary>
        private void CommandFolder(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iFolderCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iFolderCommands);
            }
        }

        private void CommandFolderHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iFolderCommands);
        }

        /// <summary>
        /// Output comes from the folder watcher, which holds the writer and the engine's folder
        /// state.
        /// </summary>
        private void CommandFolderShow(IEnumerable<IToken> aTokens)
        {
            iFolderWatcher.Show();
        }

        /// <summary>
        /// Takes only the first token as the path and ignores any further tokens; with no tokens it
        /// does nothing and prints nothing.
        /// </summary>
        private void CommandFolderAdd(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                try
                {
                    // The four folder-manager exceptions caught below each become a one-line
                    // message; any other exception is not handled here.
                    iEngine.Add(aTokens.First().Value, false);
                }
                catch (FolderManagerInvalidPathException)
                {
                    WriteLine("Invalid path specified");
                }
                catch (FolderManagerRelativePathException)
                {
                    WriteLine("Relative path specified");
                }
                catch (FolderManagerDuplicatePathException)
                {
                    WriteLine("Duplicate path specified");
                }
                catch (FolderManagerOverlappingPathException)
                {
                    WriteLine("Overlapping path specified");
                }
            }
        }

        /// <summary>
        /// Removes the folder named by the first token; with no argument it silently does nothing.
        /// </summary>
        private void CommandFolderRemove(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.Remove(aTokens.First().Value);
            }
        }

        /// <summary>
        /// Dispatches "ma" sub-commands through iMediaAppCommands; a bare "ma" lists them.
        /// </summary>
        private void CommandMediaApp(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iMediaAppCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iMediaAppCommands);
            }
        }

        private void CommandMediaAppHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iMediaAppCommands);
        }

        /// <summary>
        /// With a name, shows that one media app; without one, shows them all. Both go through the
        /// media app watcher.
        /// </summary>
        private void CommandMediaAppShow(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iMediaAppWatcher.Show(aTokens.First().Value);
            }
            else
            {
                iMediaAppWatcher.Show();
            }
        }

        /// <summary>
        /// The argument picks the scope: "ma enable x" enables app x only, while a bare "ma enable"
        /// sets the global media apps switch reported by iMediaAppsEnabledWatcher.
        /// </summary>
        private void CommandMediaAppEnable(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.SetMediaAppEnabled(aTokens.First().Value, true);
            }
            else
            {
                iEngine.SetMediaAppsEnabled(true);
            }
        }

        /// <summary>
        /// Mirror of enable: a name disables that app only, and no name turns the global switch
        /// off.
        /// </summary>
        private void CommandMediaAppDisable(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.SetMediaAppEnabled(aTokens.First().Value, false);
            }
            else
            {
                iEngine.SetMediaAppsEnabled(false);
            }
        }

        /// <summary>
        /// With a name, refreshes that single app; without one, calls the engine's whole-set
        /// refresh instead.
        /// </summary>
        private void CommandMediaAppRefresh(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.RefreshMediaApp(aTokens.First().Value);
            }
            else
            {
                iEngine.RefreshMediaAppGit();
            }
        }

        /// <summary>
        /// Dispatches "it" sub-commands through iItunesCommands; a bare "it" lists them.
        /// </summary>
        private void CommandItunes(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iItunesCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iItunesCommands);
            }
        }

        private void CommandItunesHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iItunesCommands);
        }

        /// <summary>
        /// Prints the state held by the iTunes watcher, which was created from ItunesStatus.
        /// </summary>
        private void CommandItunesShow(IEnumerable<IToken> aTokens)
        {
            iItunesWatcher.Show();
        }

        private void CommandItunesEnable(IEnumerable<IToken> aTokens)
        {
            iEngine.SetItunesEnabled(true);
        }

        private void CommandItunesDisable(IEnumerable<IToken> aTokens)
        {
            iEngine.SetItunesEnabled(false);
        }

        private void CommandItunesRefresh(IEnumerable<IToken> aTokens)
        {
            iEngine.RefreshItunes();
        }

        /// <summary>
        /// Dispatches "sn" sub-commands through iSubnetCommands; a bare "sn" lists them.
        /// </summary>
        private void CommandSubnet(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iSubnetCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iSubnetCommands);
            }
        }

        private void CommandSubnetHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iSubnetCommands);
        }

        private void CommandSubnetShow(IEnumerable<IToken> aTokens)
        {
            iSubnetWatcher.Show();
        }

        /// <summary>
        /// Passes the first token unparsed to the engine, which must interpret and check it; no
        /// argument means no action.
        /// </summary>
        private void CommandSubnetSelect(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.SetUpnpSubnet(aTokens.First().Value);
            }
        }

        /// <summary>
        /// Dispatches "http" sub-commands through iHttpCommands; a bare "http" lists them.
        /// </summary>
        private void CommandHttp(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iHttpCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iHttpCommands);
            }
        }

        private void CommandHttpHelp(IEnumerable<IToken> aTokens)
        {
            // show help for all commands
            Help(iHttpCommands);
        }

        private void CommandHttpShow(IEnumerable<IToken> aTokens)
        {
            iHttpWatcher.Show();
        }

        /// <summary>
        /// The port goes to the engine as raw text, so "http set 8080" passes the string "8080";
        /// parsing and range checks belong to SetHttpPort.
        /// </summary>
        private void CommandHttpSet(IEnumerable<IToken> aTokens)
        {
            if (aTokens.Any())
            {
                iEngine.SetHttpPort(aTokens.First().Value);
            }
        }

        /// <summary>
        /// Dispatches "lang" sub-commands through iLanguageCommands; a bare "lang" lists them.
        /// </summary>
        private void CommandLanguage(IEnumerable<IToken> aTokens)
        {
            // process valid command 
            if (aTokens.Any())
            {
                Action<IEnumerable<IToken>> action;

                if (iLanguageCommands.TryGetValue(aTokens.First().Value, out action))
                {
                    action(aTokens.Skip(1));
                }
                else
                {
                    WriteCommandNotRecognised();
                }
            }
            else
            {
                Help(iLanguageCommands);
            }
        }

        private void CommandLanguageSortCulture(IEnumerable<IToken> aTokens)
        {
            // set the sort culture, or show the current one
            if (aTokens.Any())
            {
                try
                {
                    // GetCultureInfo throws CultureNotFoundException for a name it does not know.
                    // For example, "lang sort fr-FR" sets French sorting, while an unknown name
                    // prints the message below and leaves the current culture as it was.
                    iEngine.SetSortCulture(CultureInfo.GetCultureInfo(aTokens.First().Value));
                }
                catch (CultureNotFoundException)
                {
                    WriteLine("Invalid culture specified");
                }
            }
            else
            {
                // With no argument it reports the current setting by culture name instead of
                // changing it.
                WriteLine(iEngine.CurrentSortCulture.Name);
            }
        }

        /// <summary>
        /// Lists the names the engine offers for sorting, one per line; these are the values to
        /// pass to "lang sort".
        /// </summary>
        private void CommandLanguageAvailableSortCultures(IEnumerable<IToken> aTokens)
        {
            // show all available sort cultures
            foreach (var culture in iEngine.GetSortCultures())
            {
                WriteLine(culture.Name);
            }
        }

        /// <summary>
        /// Every reply goes through here. Flushing after each line makes output appear as soon as
        /// it is written rather than waiting in the writer's buffer.
        /// </summary>
        private void WriteLine(string aMessage, params object[] aParameters)
        {
            // force synchronisation
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        /// <summary>
        /// Reads one line at a time and hands each tokenised line to the watchable thread, so every
        /// command handler and every engine call runs there rather than on the reading thread. The
        /// loop ends when the exit command sets iExit, when the input ends or when an exception
        /// escapes.
        /// </summary>
        public void Run()
        {
            // init
            iExit = false;

            // listen and respond to commands
            try
            {
                // Loops until exit is requested; each pass blocks in ReadLine on the calling
                // thread.
                while (!iExit)
                {
                    // ReadLine returns null when the input ends, and the else branch then leaves
                    // the loop without running any command.
                    var text = iReader.ReadLine();
                    if (text != null)
                    {
                        // The token list is a fresh local on each pass, so every queued lambda
                        // captures its own line and not a variable shared across iterations.
                        var tokens = Tokeniser.Tokenise(text);

                        // run on main thread
                        iWatchableThread.Execute(() => Command(tokens));
                    }
                    else
                    {
                        // End of input ends the shell in the same way as "exit".
                        break;
                    }
                }
            }
            catch
            {
                // server has terminated
            }
        }

        /// <summary>
        /// Disposes every watcher through the watchable thread, the same route the constructor used
        /// to create them.
        /// </summary>
        public void Dispose()
        {
            // run on main thread
            iWatchableThread.Execute(() =>
            {
                iVariousArtistsWatcher.Dispose();
                iFriendlyNameWatcher.Dispose();
                iMediaAppsEnabledWatcher.Dispose();
                iDatabaseEnabledWatcher.Dispose();
                iMediaAppWatcher.Dispose();
                iItunesWatcher.Dispose();
                iSubnetWatcher.Dispose();
                iHttpWatcher.Dispose();
                iFolderWatcher.Dispose();
            });
        }

        /// <summary>
        /// Thread through which watchers are created and disposed and each command is run.
        /// </summary>
        private readonly IWatchableThread iWatchableThread;
        /// <summary>
        /// Target of every state-changing command; the watchers are bound to its state objects.
        /// </summary>
        private readonly Engine iEngine;
        private readonly TextReader iReader;
        /// <summary>
        /// Shared by this shell and all watchers, so command replies and watcher output reach the
        /// same stream.
        /// </summary>
        private readonly TextWriter iWriter;
        /// <summary>
        /// Top-level word table; each value takes the tokens that follow the word.
        /// </summary>
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iMediaAppCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iDatabaseCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iFolderCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iItunesCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iSubnetCommands;
        private readonly Dictionary<string, Action<IEnumerable<IToken>>> iHttpCommands;
        /// <summary>
        /// Cleared at the start of Run and set by the exit command.
        /// </summary>
        private bool iExit;

        /// <summary>
        /// Watcher fields remain unset until the constructor's Execute lambda runs, and Dispose
        /// calls Dispose on each of them.
        /// </summary>
        private MediaShellEnabledWatcher iMediaAppsEnabledWatcher;
        private MediaShellEnabledWatcher iDatabaseEnabledWatcher;
        private MediaShellMediaAppWatcher iMediaAppWatcher;
        private MediaShellItunesWatcher iItunesWatcher;
        private MediaShellSubnetWatcher iSubnetWatcher;
        private MediaShellPortWatcher iHttpWatcher;
        private MediaShellFolderWatcher iFolderWatcher;
        private MediaShellStringWatcher iFriendlyNameWatcher;
        private MediaShellStringWatcher iVariousArtistsWatcher;

        /// <summary>
        /// Language sub-command table, filled in the constructor like the others.
        /// </summary>
        private Dictionary<string, Action<IEnumerable<IToken>>> iLanguageCommands;
    }
}
