using System;
using System.Collections.Generic;
using LanteVo.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Command.EapSoc
{
    /// <summary>
    /// Base class for executing request and response processing to SOC command.
    /// </summary>
    internal abstract class EapSocBase
    {
        #region Constant
        /// <summary>
        /// A character string relating to the resource file name.
        /// </summary>
        /// <remarks>
        /// Used by this.GetExecCommand().
        /// </remarks>
        private const string Common2CmdData = "COMMON2_CMD_DATA";
        /// <summary>
        /// File name pattern searched for after extracting the COMMON2_CMD_DATA resource.
        /// </summary>
        private const string Common2CmdDataFileNamePattern = "PI-1st_exec_command";
        #endregion Constant

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="EapSocBase"/> class.
        /// </summary>
        /// <param name="eapSocCommand">The EapSocCommand</param>
        public EapSocBase(EapSocCommand eapSocCommand)
        {
            this.EapSocCommand = eapSocCommand;
        }
        #endregion Constructor
        
        #region Attribute
        protected EapSocCommand EapSocCommand { get; set; }
        #endregion Attribute
        #region Method
        #region Protected Method
        /// <summary>
        /// Creates a request packet.
        /// </summary>
        /// <param name="request">The request data.</param>
        /// <returns>A packet.</returns>
        protected string CreateRequestPacket(JigJsonEapSoc.RequestData request)
        {
            return request.Command;
        }
        /// <summary>
        /// Get the command concerned from a configuration file.
        /// </summary>
        /// <param name="commandName">The command name.</param>
        /// <param name="commandType">The command type.</param>
        /// <returns>A command character string.</returns>
        /// <remarks>
        /// The configuration file is PI-1st_exec_command in the COMMON2_CMD_DATA zip file.
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        protected string GetExecCommand(string commandName, string commandType)
        {
            try {
                string command = string.Empty;
                JigExtensions.ExtractFileFromZip(Common2CmdData);
                String textFile = JigExtensions.FileExistenceCheck(Common2CmdDataFileNamePattern);
                // The file is parsed only while the shared cache is empty; later calls reuse the
                // entries, so changes to the file take effect only once the cache is empty again.
                if (JigStoreCmdResponse.Common.ExecCommandList.Data.Count == 0) {
                    using (System.IO.StreamReader reader = System.IO.File.OpenText(textFile)) {
                        JigLogManager.Instance.SetInfoAsync("Read ExecCommand File[" + textFile + "]");
                        var allCommand = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                        foreach (var CommandVal in allCommand) {
                            // Each top-level key holds a "command" object that maps command type
                            // to command text; the cache key is the pair (name, type). A repeated
                            // pair throws on Add.
                            foreach (var EachCommandVal in JsonConvert.DeserializeObject<JObject>(CommandVal.Value["command"].ToString())) {
                                JigLogManager.Instance.SetInfoAsync("Command Name:[" + CommandVal.Key + "], Type:[" + EachCommandVal.Key + "], Command:[" + EachCommandVal.Value.ToString() + "]");
                                JigStoreCmdResponse.Common.ExecCommandList.Data.Add(new Tuple<string, string>(CommandVal.Key, EachCommandVal.Key), EachCommandVal.Value.ToString());
                            }
                        }
                    }
                }
                var CommandNameTuple = new Tuple<string, string>(commandName, commandType);
                // The indexer throws KeyNotFoundException for an unknown pair; the catch below
                // wraps it with "GetExecCommand Error.".
                command = JigStoreCmdResponse.Common.ExecCommandList.Data[CommandNameTuple];
                JigLogManager.Instance.SetInfoAsync("Acquired Command(Command Name:[" + commandName + "] Type:[" + commandType + "]) is [\"" + command + "\"].");
                if (string.IsNullOrEmpty(command)) {
                    var errMsg = "Command is none in exec command text.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new KeyNotFoundException(errMsg);
                }
                return command;
            }
            catch(JigCustomException) {
                throw;
            }
            catch (Exception ex) {
                var newEx = new JigCustomException(ex);
                newEx.AddMessage("GetExecCommand Error.");
                throw newEx;
            }
        }
        #endregion Protected Method
        #endregion Method
    }
}
