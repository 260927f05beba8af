/*
 * Wraps any exception caught in the jig software into one carrier that collects plain log messages
 * and two keyed groups of text for the Excel NG dialog, then reads class and method names back out
 * of stack traces. Callers wrap a caught exception and then fill it with AddMessage, AddJobName,
 * AddCommandName, AddErrorMessage and AddNgDialogIndividualMessage. Re-wrapping keeps the same
 * message list and dictionaries. Later readers use DepartureInfo, ArrivalInfo, AppendMessage or
 * AppendNgDialogMessage. The common dictionary is keyed by the fixed strings returned by JobName,
 * NgType, Command and ErrorMessage, and NgDialogMessage renders those sections first, then every
 * individual section, as numbered blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LanteVo.Common
{
    /// <summary>
    /// 治具ソフト独自の例外クラスです。
    /// </summary>
    internal sealed class JigCustomException : Exception
    {
        /// <summary>
        /// タスクタイプのスタック情報を取得する場合の正規化パターンです。
        /// </summary>
        // Mono writes nested types with '+' and puts a space before the parameter list, so the
        // patterns take both forms.
        private const string TaskStackPattern = @"LanteVo\.([0-9a-zA-Z.]*)[.+][a-zA-Z0-9_.<>+]*<([0-9a-zA-Z].*?)>.*";

        /// <summary>
        /// ボイドタイプのスタック情報を取得する場合の正規化パターンです。
        /// </summary>
        private const string VoidStackPattern = @"LanteVo\.(.*)\.(.*?) ?\((.*)\)";

        /// <summary>
        /// デリゲートタイプのスタック情報を取得する場合の正規化パターンです。
        /// </summary>
        private const string DelegateStackPattern = @"LanteVo\.([0-9a-zA-Z.]*)[.+][a-zA-Z0-9_.<>+]*<get_([0-9a-zA-Z].*?)>.*";

        /// <summary>
        /// The exception where the failure began; the wrapping constructors carry it forward so
        /// that DepartureInfo parses the first throw site rather than a later wrapper.
        /// </summary>
        private Exception departureException;
        /// <summary>
        /// Plain messages; the first entry is the wrapped exception's Message unless the list is
        /// taken over from an inner JigCustomException.
        /// </summary>
        private List<string> message = new List<string>();
        /// <summary>
        /// Keyed by the four fixed names such as "Job Name"; each entry is a piece of text plus
        /// whether a line break follows it when NgDialogMessage renders it.
        /// </summary>
        private Dictionary<string, List<(string data, bool lineFeed)>> ngDialogCommonMessageDic = new Dictionary<string, List<(string data, bool lineFeed)>>();
        /// <summary>
        /// Keyed by free titles chosen by callers; these sections are rendered after the common
        /// ones.
        /// </summary>
        private Dictionary<string, List<(string data, bool lineFeed)>> ngDialogIndividualMessageDic = new Dictionary<string, List<(string data, bool lineFeed)>>();

        /// <summary>
        /// 治具ソフト独自の例外クラスです。
        /// </summary>
        /// <param name="exception">例外クラスです。</param>
        public JigCustomException(Exception exception)
        {
            // Reflection calls wrap a thrown JigCustomException in a TargetInvocationException;
            // unwrapping here keeps its collected data instead of burying it under the reflection
            // wrapper.
            if (exception is TargetInvocationException && exception.InnerException is JigCustomException)
            {
                // In this branch the departure exception is the inner JigCustomException itself,
                // so DepartureInfo parses the frame where that object was thrown.
                this.departureException = exception.InnerException;
                // The list and both dictionaries are shared by reference, not copied, so later Add
                // calls on either object show up in both.
                this.message = ((JigCustomException)(exception.InnerException)).message;
                this.ngDialogCommonMessageDic = ((JigCustomException)(exception.InnerException)).ngDialogCommonMessageDic;
                this.ngDialogIndividualMessageDic = ((JigCustomException)(exception.InnerException)).ngDialogIndividualMessageDic;
                this.ForceRetryDisable = ((JigCustomException)(exception.InnerException)).ForceRetryDisable;
            }
            else if (exception is JigCustomException)
            {
                // Re-wrapping an existing JigCustomException passes its departure exception
                // through, so nesting wrappers does not move the reported origin.
                this.departureException = ((JigCustomException)exception).departureException;
                this.message = ((JigCustomException)exception).message;
                this.ngDialogCommonMessageDic = ((JigCustomException)exception).ngDialogCommonMessageDic;
                this.ngDialogIndividualMessageDic = ((JigCustomException)exception).ngDialogIndividualMessageDic;
                this.ForceRetryDisable = ((JigCustomException)exception).ForceRetryDisable;
            }
            else
            {
                // A foreign exception starts a fresh record whose first message is its own
                // Message.
                this.departureException = exception;
                this.message.Add(exception.Message);
            }
        }

        /// <summary>
        /// コマンド種別
        /// </summary>
        public enum CommandType
        {
            /// <summary>
            /// Mose診断
            /// </summary>
            MoseDiag,
            /// <summary>
            /// カーネル診断
            /// </summary>
            KernelDiag,
            /// <summary>
            /// ネットワークローダ診断
            /// </summary>
            NetworkLoaderDiag,
            /// <summary>
            /// 小診断
            /// </summary>
            SmallDiag,
            /// <summary>
            /// CDB（拡張診断）
            /// </summary>
            CDB,
            /// <summary>
            /// ピクシー
            /// </summary>
            Picsy
        }

        /// <summary>
        /// NG種別
        /// </summary>
        public enum NgTypeIndex
        {
            [Description("LAN Connect NG")]
            LanConnectNg,
            [Description("Command Response Status NG")]
            CommandResponseStatusNg,
            [Description("Command Response Data NG")]
            CommandResponseDataNg,
            [Description("Command Retry Timeout NG")]
            CommandRetryTimeoutNg,
            [Description("Spec NG")]
            SpecNg
        }

        /// <summary>
        /// NG出力用の例外クラスです。
        /// Excelに出力するNGの表示用例外クラスです。
        /// </summary>
        /// <param name="exception">例外クラスです。</param>
        /// <param name="commandType">コマンド種別です。</param>
        /// <param name="ngType">NG種別です。</param>
        public JigCustomException(Exception exception, CommandType commandType, NgTypeIndex ngType) : this(exception)
        {
            // Reads the DescriptionAttribute of an enum member. A member without one gives null,
            // and a lookup that throws falls back to the member name.
            string GetEnumDescription(Enum enumVal)
            {
                string description = null;
                try
                {
                    var attr = Attribute.GetCustomAttribute(enumVal.GetType().GetField(enumVal.ToString()), typeof(DescriptionAttribute));
                    if (attr != null)
                    {
                        description = ((DescriptionAttribute)attr).Description;
                    }
                }
                catch
                {
                    description = enumVal.ToString();
                }
                return description;
            }

            // Stores the heading under the "NG Type" key, followed by a line break. For example,
            // CommandType.CDB with NgTypeIndex.SpecNg stores "CDB Spec NG". If the wrapped
            // exception already carried an NG type, this appends a second entry to the same list.
            this.AddNgDialogCommonMessage(this.NgType, commandType.ToString() + " " + GetEnumDescription(ngType), true);
        }

        /// <summary>
        /// Excelに出力するNGの表示用共通メッセージリストです。
        /// </summary>
        public IReadOnlyDictionary<string, List<(string data, bool lineFeed)>> NgDialogCommonMessageDic
        {
            // Only the dictionary is read-only through this view; the lists inside are the live
            // ones and callers can still change them.
            get
            {
                return ngDialogCommonMessageDic;
            }
        }

        /// <summary>
        /// Excelに出力するNGの表示用個別メッセージリストです。
        /// </summary>
        public IReadOnlyDictionary<string, List<(string data, bool lineFeed)>> NgDialogIndividualMessageDic
        {
            get
            {
                return ngDialogIndividualMessageDic;
            }
        }

        /// <summary>
        /// Finds the first LanteVo frame in the departure exception's stack trace and returns its
        /// class path and method name with the messages. The NG dialog text is attached only when
        /// an NG type entry exists, which the three-argument constructor creates.
        /// </summary>
        public Info DepartureInfo
        {
            get
            {
                // Building NgDialogMessage logs an error for each of the four common keys that is
                // missing, so it is built only when the NG type is present.
                var ngDialogMessage = this.ngDialogCommonMessageDic.ContainsKey(this.NgType) ? this.NgDialogMessage : null;

                // A split count of 2 yields at most two pieces: the top frame, and the rest of the
                // trace as one string. The top frame is tried first; otherwise the first match
                // anywhere in the remainder wins. The departure exception must have been thrown,
                // so that its StackTrace is not null.
                foreach (var strackTrace in this.departureException.StackTrace.Split(new string[] { Environment.NewLine }, 2, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Example: the frame "at LanteVo.Jobs.MainJob+<RunAsync>d__3.MoveNext()" gives
                    // group 1 "Jobs.MainJob" and group 2 "RunAsync".
                    var taskStackInfo = Regex.Match(strackTrace, JigCustomException.TaskStackPattern);
                    var voidStackInfo = Regex.Match(strackTrace, JigCustomException.VoidStackPattern);
                    var delegateStackInfo = Regex.Match(strackTrace, JigCustomException.DelegateStackPattern);

                    // The task pattern is checked before the plain one because the plain pattern
                    // also matches the frame above, and it would report "MoveNext" as the method.
                    if (taskStackInfo.Success)
                    {
                        return new Info(taskStackInfo.Groups[1].Value, taskStackInfo.Groups[2].Value, this.message, ngDialogMessage);
                    }
                    // Example: "at LanteVo.Jobs.MainJob.Run ()" gives group 1 "Jobs.MainJob",
                    // since the greedy first group stops at the last dot, and group 2 "Run".
                    if (voidStackInfo.Success)
                    {
                        return new Info(voidStackInfo.Groups[1].Value, voidStackInfo.Groups[2].Value, this.message, ngDialogMessage);
                    }
                    if (delegateStackInfo.Success)
                    {
                        return new Info(delegateStackInfo.Groups[1].Value, delegateStackInfo.Groups[2].Value, this.message, ngDialogMessage);
                    }
                }

                // Null when no piece of the trace contains a LanteVo frame that either pattern
                // matches.
                return null;
            }
        }

        /// <summary>
        /// Same parsing as DepartureInfo, but on this wrapper's own trace, where it was thrown. It
        /// never attaches NG dialog text, and this object must already have been thrown.
        /// </summary>
        public Info ArrivalInfo
        {
            get
            {
                foreach (var strackTrace in this.StackTrace.Split(new string[] { Environment.NewLine }, 2, StringSplitOptions.RemoveEmptyEntries))
                {
                    var taskStackInfo = Regex.Match(strackTrace, JigCustomException.TaskStackPattern);
                    var voidStackInfo = Regex.Match(strackTrace, JigCustomException.VoidStackPattern);
                    var delegateStackInfo = Regex.Match(strackTrace, JigCustomException.DelegateStackPattern);

                    if (taskStackInfo.Success)
                    {
                        return new Info(taskStackInfo.Groups[1].Value, taskStackInfo.Groups[2].Value, this.message, null);
                    }
                    if (voidStackInfo.Success)
                    {
                        return new Info(voidStackInfo.Groups[1].Value, voidStackInfo.Groups[2].Value, this.message, null);
                    }
                    if (delegateStackInfo.Success)
                    {
                        return new Info(delegateStackInfo.Groups[1].Value, delegateStackInfo.Groups[2].Value, this.message, null);
                    }
                }

                return null;
            }
        }

        public Exception DepartureException
        {
            get
            {
                return this.departureException;
            }
        }

        /// <summary>
        /// Joins the messages one per line; an empty list gives an empty string.
        /// </summary>
        public string AppendMessage
        {
            get
            {
                if (message.Count > 0)
                {
                    return string.Join(Environment.NewLine, message.ToArray());
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the whole NG dialog text on each read, so any missing common section is logged
        /// as an error every time.
        /// </summary>
        public string AppendNgDialogMessage
        {
            get
            {
                if (this.NgDialogMessage.Count > 0)
                {
                    return string.Join(Environment.NewLine, this.NgDialogMessage.ToArray());
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Copied by both wrapping constructors so the flag survives re-wrapping.
        /// </summary>
        public bool ForceRetryDisable { get; set; }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string ErrorMessage { get { return "Error Message"; } }

        /// <summary>
        /// NG項目(Ethernet設定 NG、共通診断 NG等)
        /// </summary>
        public string NgType { get { return "NG Type"; } }

        /// <summary>
        /// コマンド
        /// </summary>
        public string Command { get { return "Command"; } }

        /// <summary>
        /// ジョブ名
        /// </summary>
        private string JobName { get { return "Job Name"; } }

        /// <summary>
        /// Renders one block per section as "n.Title" followed by each entry indented by two
        /// spaces. The four common sections come first in a fixed order, then every individual
        /// section, all in one running count. Example: after only AddJobName("A", "B", "C") the
        /// result is one block "1.Job Name\r\n  Main : A\r\n  Sub : B\r\n  Cmd : C\r\n".
        /// </summary>
        private List<string> NgDialogMessage
        {
            get
            {
                var ngDialogMessage = new List<string>();
                byte itemNumber = 0;

                // A missing section is logged and skipped without taking a number, so the numbers
                // stay consecutive.
                void AddNgDialogCommonMessage(string itemName)
                {
                    if (this.ngDialogCommonMessageDic.ContainsKey(itemName))
                    {
                        var itemMessage = string.Format("{0}.{1}\r\n", ++itemNumber, itemName);
                        foreach (var item in this.ngDialogCommonMessageDic[itemName])
                        {
                            var message = item.data;
                            var lineFeed = item.lineFeed;
                            itemMessage += "  " + message;
                            // With lineFeed false, the next entry continues on the same line after
                            // its two-space indent.
                            itemMessage += lineFeed ? "\r\n" : string.Empty;
                        }
                        ngDialogMessage.Add(itemMessage);
                    }
                    else
                    {
                        JigLogManager.Instance.SetErrorAsync($"{itemName} is not stored.");
                    }
                }

                AddNgDialogCommonMessage(this.JobName);
                AddNgDialogCommonMessage(this.NgType);
                AddNgDialogCommonMessage(this.Command);
                AddNgDialogCommonMessage(this.ErrorMessage);

                foreach (var dic in this.ngDialogIndividualMessageDic)
                {
                    var itemMessage = string.Format("{0}.{1}\r\n", ++itemNumber, dic.Key);
                    foreach (var item in dic.Value)
                    {
                        var message = item.data;
                        var lineFeed = item.lineFeed;
                        itemMessage += "  " + message;
                        itemMessage += lineFeed ? "\r\n" : string.Empty;
                    }
                    ngDialogMessage.Add(itemMessage);
                }

                return ngDialogMessage;
            }
        }

        /// <summary>
        /// メッセージ追加
        /// </summary>
        /// <param name="messages">メッセージ</param>
        public void AddMessage(params string[] messages)
        {
            // Appends each string in order; a call with no arguments adds nothing.
            foreach (var item in messages)
            {
                message.Add(item);
            }
        }

        /// <summary>
        /// ジョブ名追加
        /// </summary>
        /// <param name="mainTask">メインタスク名</param>
        /// <param name="subTask">サブタスク名</param>
        /// <param name="cmdTask">コマンドタスク名</param>
        public void AddJobName(string mainTask, string subTask, string cmdTask)
        {
            // Adds three entries under the "Job Name" key, each followed by a line break; a second
            // call appends three more to the same section.
            this.AddNgDialogCommonMessage(this.JobName, "Main : " + mainTask);
            this.AddNgDialogCommonMessage(this.JobName, "Sub : " + subTask);
            this.AddNgDialogCommonMessage(this.JobName, "Cmd : " + cmdTask);
        }

        /// <summary>
        /// コマンド追加
        /// </summary>
        /// <param name="command">コマンド</param>
        public void AddCommandName(string command)
        {
            // Null becomes an empty string, so the entry still renders as an indented blank.
            this.AddNgDialogCommonMessage(this.Command, command ?? "");
        }

        /// <summary>
        /// エラーメッセージ追加
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        public void AddErrorMessage(string message)
        {
            this.AddNgDialogCommonMessage(this.ErrorMessage, message ?? "");
        }

        /// <summary>
        /// Excelに出力するNGの表示用個別メッセージを追加します。
        /// </summary>
        /// <param name="title">タイトルです。</param>
        /// <param name="message">対応するメッセージです。</param>
        public void AddNgDialogIndividualMessage(string title, string message, bool lineFeed = true)
        {
            // The first use of a title creates its list and later uses append to it, so entries
            // under one title keep their call order.
            if (!ngDialogIndividualMessageDic.ContainsKey(title))
            {
                var message2 = new List<(string data, bool lineFeed)>() { (message, lineFeed) };
                this.ngDialogIndividualMessageDic.Add(title, message2);
            }
            else
            {
                this.ngDialogIndividualMessageDic[title].Add((message, lineFeed));
            }
        }

        /// <summary>
        /// Excelに出力するNGの表示用個別メッセージを追加します。
        /// </summary>
        /// <param name="title">タイトルです。</param>
        /// <param name="message">対応するメッセージです。</param>
        public void AddNgDialogIndividualMessage(List<(string title, string message)> listData, bool lineFeed = true)
        {
            // Every pair gets the same lineFeed setting.
            foreach (var data in listData)
            {
                this.AddNgDialogIndividualMessage(data.title, data.message, lineFeed);
            }
        }

        /// <summary>
        /// Excelに出力するNGの表示用共通メッセージを追加します。
        /// </summary>
        /// <param name="title">タイトルです。</param>
        /// <param name="message">対応するメッセージです。</param>
        private void AddNgDialogCommonMessage(string title, string message, bool lineFeed = true)
        {
            // Private counterpart used for the four fixed keys, with the same create-or-append
            // rule.
            if (!ngDialogCommonMessageDic.ContainsKey(title))
            {
                var message2 = new List<(string data, bool lineFeed)>() { (message, lineFeed) };
                this.ngDialogCommonMessageDic.Add(title, message2);
            }
            else
            {
                this.ngDialogCommonMessageDic[title].Add((message, lineFeed));
            }
        }

        /// <summary>
        /// Result of stack parsing: the captured class path and method name, plus the message lists
        /// held by reference.
        /// </summary>
        public class Info
        {
            public Info(string clsName, string funcName, List<string> message, List<string> ngDialogMessage = null)
            {
                this.ClassName = clsName;
                this.FuncName = funcName;
                this.Message = message;
                this.NgDialogMessage = ngDialogMessage;
            }

            public string ClassName { get; private set; }
            public string FuncName { get; private set; }
            public List<string> Message { get; private set; }
            public List<string> NgDialogMessage { get; private set; }

            public override string ToString()
            {
                // For the task-frame example this gives "Jobs.MainJob.RunAsync".
                return $"{ClassName}.{FuncName}";
            }
        }
    }
}
