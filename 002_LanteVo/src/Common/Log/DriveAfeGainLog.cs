/*
 * Appends one tab-separated row to a .dat file in the AfeGainLog folder whose name includes a
 * media label. The row holds the drive serial, the OP serial, the media label and one hex field
 * per byte of a data array. SaveAppend first stores the media label on the shared file-name
 * object, then reads the path. If the file is missing, it creates it with two header lines. If
 * another handle holds the file, it moves on to numbered names. Every call runs under one lock,
 * and failures reach the caller as JigCustomException.
 */
using LanteVo.Common.Log.Base;
using System;
using System.IO;

namespace LanteVo.Common.Log
{
    internal sealed class DriveAfeGainLog : LogFile
    {
        /// <summary>
        /// Guards all of SaveAppend, so two threads cannot interleave the MediaName set on the
        /// shared LogName or the probe-then-append sequence.
        /// </summary>
        private readonly object locker = new object();

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public DriveAfeGainLog() : base(0) { }

        #region シリアル

        /// <summary>
        /// Written in place of a serial that is not available.
        /// </summary>
        private const string NoData = "-";

        static DriveAfeGainLog()
        {
            Instance = new DriveAfeGainLog();
        }

        public static DriveAfeGainLog Instance { get; private set; }

        /// <summary>
        /// A null data array or an unwritable folder surfaces as JigCustomException, because every
        /// exception that is not already a JigCustomException is wrapped.
        /// </summary>
        public void SaveAppend(string media, byte[] data)
        {
            try
            {
                lock (locker)
                {
                    // The folder is created on first use. The media name is then set on LogName
                    // before Path is read, so the name read next includes it.
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    ((LogFileName)LogName).MediaName = media;


                    // ファイル名
                    var path = LogName.Path;

                    // ファイルが開けるか確認
                    for (var num = 0; ; )
                    {
                        // Gives up once the base name and _01 through _99 have all failed to open,
                        // which is 100 candidates in all.
                        if (num > 99) { throw new FileLoadException("The file could not be opened."); }

                        // データ作成
                        if (!File.Exists(path))
                        {
                            // A new file gets a column-name line and a type line. Byte columns are
                            // numbered from OffsetDataIndex, so a 3-byte array yields Byte[4],
                            // Byte[5] and Byte[6], each typed [Hex]. The column count comes from
                            // the call that creates the file.
                            using (var sw = new StreamWriter(path))
                            {
                                sw.Write("Drive Serial");
                                sw.Write('\t');
                                sw.Write("OP Serial");
                                sw.Write('\t');
                                sw.Write("Disc/Layer");

                                for (var i = 0; i < data.Length; i++)
                                {
                                    sw.Write('\t');
                                    var dataIndex = i + OffsetDataIndex;
                                    sw.Write($"Byte[{dataIndex}]");
                                }

                                sw.Write(Environment.NewLine);


                                sw.Write("[N/A]\t[N/A]\t[N/A]");
                                for (var i = 0; i < data.Length; i++)
                                {
                                    sw.Write("\t[Hex]");
                                }
                                sw.Write(Environment.NewLine);
                            }
                        }

                        try
                        {
                            // The exclusive open only checks that no other handle holds the file.
                            // It is closed at once, and the append below reopens it.
                            using (var fs = File.Open(path,
                                                      FileMode.Open,
                                                      FileAccess.ReadWrite,
                                                      FileShare.None))
                            {
                                break;
                            }
                        }
                        catch
                        {
                            // The next candidate is Name_01.dat, then Name_02.dat and so on. The
                            // loop writes headers for a candidate that does not exist yet.
                            num++;
                            path = Path.Combine(LogName.Directory, $"{LogName.Name}_{num:D2}{LogName.Extension}");
                        }
                    }

                    using (var sw = new StreamWriter(path, true))
                    {
                        sw.Write(JigStoreCmdResponse.Common.DriveSerial.Data ?? NoData);
                        sw.Write('\t');
                        // Falls back to the diag response minus its first five characters. A diag
                        // value shorter than five characters makes Substring throw, and that is
                        // reported as JigCustomException.
                        sw.Write(JigStoreCmdResponse.Drive.OpSerial.Data ??
                                 JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ??
                                 NoData);
                        sw.Write('\t');
                        sw.Write(media);

                        foreach (var value in data)
                        {
                            sw.Write('\t');
                            // Hex is uppercase without zero padding, so 0x0A is written as A and
                            // 0xFF as FF.
                            sw.Write(Convert.ToString(value, 16).ToUpper());
                        }

                        sw.Write(Environment.NewLine);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// No log4net appender is supplied. SaveAppend writes the file directly.
        /// </summary>
        protected override log4net.Appender.AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        private class LogFileName : LogFile.LogFileNameBase
        {
            public override string Directory =>
                $@"{Properties.Settings.Default.LogPath}/Common/AfeGainLog";

            public override string Name =>
                $"AfeGainLog_{LineCodeFileName}{JigNumberFileName}{MediaName}";

            public override string Extension => ".dat";

            public string MediaName { get; set; }
        }

        /// <summary>
        /// Index that the first data byte is labelled with in the header.
        /// </summary>
        private const int OffsetDataIndex = 4;
        #endregion
    }
}
