/*
 * Recognises the receiver's reply to a configuration save by matching it, one character at a time,
 * against a single expected text while a state machine tracks which part has arrived. ProcessChar
 * uses the base parser until it fails on the command id. It then follows the acknowledgement line,
 * the prompt and the "Save Complete" line, with _currentChIndex pointing at the next expected
 * character. OnTimeout discards that progress unless the save line has begun.
 */
using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JSaveCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Stages of the reply: None before any match, Acknowledgement through the first line,
        /// PreSave through " Save", Saving through the last newline, then Complete.
        /// </summary>
        private enum JSaveState
        {
            None,
            Acknowledgement,
            PreSave,
            Saving,
            Complete
        }

        /// <summary>
        /// Index in _expectedResponse of the space after the "$&gt;" prompt, so a mismatch after
        /// the acknowledgement restarts matching at " Save" without needing the prompt again.
        /// </summary>
        private const int PreSaveStartIndex = 41;
        private readonly char[] _expectedResponse;
        private int _currentChIndex;
        private JSaveState _saveState;

        public JSaveCommand(ILogger<JSaveCommand> logger) : base("JSAVE", "$JSAVE\r\n", logger)
        {
            _expectedResponse = " Saving Configuration. Please Wait...\r\n$> Save Complete\r\n".ToCharArray();
            _currentChIndex = 0;
            Timeout = TimeSpan.FromSeconds(10);

            _saveState = JSaveState.None;
        }

        internal JSaveCommand(string commandId, string command, ILogger<JSaveCommand> logger) : base(commandId, command, logger)
        {
            _expectedResponse = " Saving Configuration. Please Wait...\r\n$> Save Complete\r\n".ToCharArray();
            Timeout = TimeSpan.FromSeconds(10);

            _saveState = JSaveState.None;
        }

        public override TimeSpan OnTimeout(ReceiverReplyArgs unhandledData)
        {
            // Progress is kept once the save line has started, so a timeout during the wait for
            // "Save Complete" resumes at the same character; in any other stage matching restarts
            // from the first expected character.
            if (_saveState != JSaveState.Saving)
            {
                _saveState = JSaveState.None;
                State = ParseState.None;
                _currentChIndex = 0;
            }
            return base.OnTimeout(unhandledData);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // Fields are accepted without inspection; ProcessChar checks the reply itself.
            return true;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = ParseResult.Unhandled;

            switch (_saveState)
            {
                case JSaveState.None:
                    result = base.ProcessChar(ch, args);

                    // The reply does not start with the command id, so a character equal to the
                    // leading space of the expected text starts the acknowledgement; any other
                    // character keeps the base result.
                    if (result == ParseResult.FailedCommandId && ch == _expectedResponse[_currentChIndex])
                    {
                        _saveState = JSaveState.Acknowledgement;
                        ResponseData.Add(ch);
                        _currentChIndex++;
                        State = ParseState.Indeterminant;
                        result = ParseResult.Handled;
                        Logger.LogDebug("JSave state transition from None to Acknowledgement");
                    }

                    break;
                case JSaveState.Acknowledgement:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);
                        State = ParseState.Indeterminant;
                        result = ParseResult.Handled;

                        // The first line ends at its newline, leaving _currentChIndex at 39, the
                        // '$' of the prompt; ResponseData is emptied so the later Contains checks
                        // see only the save line.
                        if (ch == '\n' && GetResponseString().Contains("Saving Configuration. Please Wait..."))
                        {
                            ResponseData.Clear();
                            _saveState = JSaveState.PreSave;
                            Logger.LogDebug("JSave state transition from Acknowledgement to PreSave");
                        }
                    }
                    else
                    {
                        // A mismatch abandons the attempt and hands the character back as
                        // remainder.
                        _currentChIndex = 0;
                        State = ParseState.None;
                        _saveState = JSaveState.None;
                        result = ParseResult.UnhandledWithRemainder;
                    }

                    break;
                case JSaveState.PreSave:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);

                        result = ParseResult.Handled;

                        // The first 'e' after the prompt is the one in "Save", index 45, after
                        // which matching waits for " Complete".
                        if (ch == 'e' && GetResponseString().Contains(" Save"))
                        {
                            _saveState = JSaveState.Saving;
                            Logger.LogDebug("JSave state transition from PreSave to Saving");
                        }
                    }
                    else
                    {
                        // Matching restarts at the space before "Save" and the character is passed
                        // on, while the stage stays PreSave.
                        _currentChIndex = PreSaveStartIndex;
                        result = ParseResult.UnhandledWithRemainder;
                    }

                    break;
                case JSaveState.Saving:
                    if (ch == _expectedResponse[_currentChIndex])
                    {
                        _currentChIndex++;
                        ResponseData.Add(ch);

                        // Matched characters before the last newline leave the result at its
                        // Unhandled default; only the newline after "Save Complete" returns
                        // Complete.
                        if (ch == '\n' && GetResponseString().Contains("Save Complete"))
                        {
                            _saveState = JSaveState.Complete;
                            result = ParseResult.Complete;
                            Logger.LogDebug("JSave state transition from Saving to Complete");
                        }
                    }
                    else
                    {
                        _currentChIndex = PreSaveStartIndex;
                        Logger.LogWarning("JSave received 'Save', but was not 'Save Complete'. going back to preSave State.");
                        _saveState = JSaveState.PreSave;
                        result = ParseResult.UnhandledWithRemainder;
                    }

                    break;
                case JSaveState.Complete:
                    // After completion no character belongs to this reply.
                    result = ParseResult.CompleteWithRemainder;
                    break;
            }

            return result;
        }
    }
}
