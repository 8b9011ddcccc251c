/*
 * Runs a named-pipe server called "acculine-ipc" that reads JSON commands from one client, passes
 * them to an AccuLineApi instance and writes each result back as plain text. Main reads requests
 * ending in a form feed, jsonToData turns each into a Data object, and a switch hands it to a
 * static wrapper that catches exceptions and returns a fallback value. The static api field is
 * shared by every wrapper and is set only by initialize, so a client should send "initialize"
 * before other commands. Replies have no terminator; sendResponse flushes each one before the next
 * request is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccuLine
{
    class Program
    {
        static AccuLineApi api;
        static NamedPipeServerStream server;
        static StreamWriter writer;
        
        static void Main(string[] args)
        {
            // Only one connection is accepted; when that client disconnects, ReadByte reports end
            // of stream, Main returns, and the using block disposes the pipe, which ends the
            // process.
            using (server = new NamedPipeServerStream("acculine-ipc", PipeDirection.InOut))
            {
                server.WaitForConnection();
                // writer wraps the same pipe and is shared with sendResponse, so it must exist
                // before any reply is written.
                writer = new StreamWriter(server);

                while (true)
                {
                    int read;
                    var bytes = new List<byte>();
                    // Each request ends with a form-feed byte; its bytes are decoded as UTF-8 once
                    // the form feed has come.
                    while ((read = server.ReadByte()) != '\f')
                    {
                        // ReadByte gives -1 at end of stream, which stops the program rather than
                        // waiting for a form feed that cannot arrive.
                        if (read < 0)
                            return;
                        bytes.Add((byte)read);
                    }
                    var json = Encoding.UTF8.GetString(bytes.ToArray());

                    // Malformed JSON yields an empty Data whose Command is null, and that falls
                    // through to the default branch.
                    var data = jsonToData(json);

                    switch (data.Command)
                    {
                        case "initialize":
                            initialize();
                            // The reply is "0" whether or not the api was built, since a
                            // construction failure is only logged to stderr.
                            sendResponse("0");
                            break;

                        case "isReady":
                            sendResponse(isReady().ToString());
                            break;

                        case "getApiVersion":
                            sendResponse(getApiVersion().ToString());
                            break;

                        case "start":
                            // bool.ToString sends "True" or "False" to the client.
                            sendResponse(start().ToString());
                            break;

                        case "takeSnapshot":
                            // The first element of args is used as the snapshot save path.
                            sendResponse(takeSnapshot(data.Args[0]).ToString());
                            break;

                        case "takeSnapshotWithInfo":
                            sendResponse(takeSnapshotWithInfo(data.Args[0]).ToString());
                            break;

                        // An unknown command gets no reply at all.
                        default:
                            Console.Error.WriteLine("ERROR: command not found.");
                            break;
                    }
                }
            }
        }

        static Data jsonToData(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<Data>(json);
            }
            catch (JsonException je)
            {
                Console.WriteLine(je.Message);
                return new Data();
            }
        }

        /// <summary>
        /// クライアントにレスポンスを送信します。
        /// </summary>
        /// <param name="data">レスポンスデータ</param>
        static void sendResponse(string data)
        {
            writer.Write(data);
            writer.Flush();

            // WaitForPipeDrain blocks until the client has read everything written, and it runs
            // only on Windows NT platforms.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                server.WaitForPipeDrain();
        }

        /// <summary>
        /// AccuLineAPIを初期化します。
        /// </summary>
        static void initialize()
        {
            try
            {
                // api stays null until this line succeeds; until then the other wrappers throw on
                // it and return their fallback values.
                api = new AccuLineApi();

            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine initialize. {0}", e.Message);
            }
        }

        /// <summary>
        /// AccuLineの準備ができているか確認します。
        /// </summary>
        /// <returns>準備ができていれば0、準備ができていなければ負の値を返します。</returns>
        static int isReady()
        {

            try
            {

                // A negative code from the install check is passed back unchanged. Otherwise
                // AccuLine is started here, so isReady has that side effect, and a failed start
                // maps to -3.
                int res = api.CheckInstalledAccuLine();
                if (res < 0)
                    return res;

                else if (api.StartAccuLine() == false)
                    return -3;

                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine isReady. {0}", e.Message);
                return -3;
            }
        }

        /// <summary>
        /// AccuLineのAPIバージョンを取得します。
        /// </summary>
        /// <returns>バージョン番号を32bitのuintで返します。上位から8bitずつmajor.minor.build.revisionの順に格納されます。</returns>
        static uint getApiVersion()
        {
            // The value starts at zero and the shifts cannot throw, so a failed lookup or parse
            // returns 0.
            uint api_version = 0x0;
            try
            {
                String version_str;
                api.TryGetVersion(out version_str);
                Version version = new Version(version_str);
                api_version |= (uint)(version.Major << 24);
                api_version |= (uint)(version.Minor << 16);
                api_version |= (uint)(Math.Max(version.Build, 0) << 8);
                api_version |= (uint)(Math.Max(version.Revision, 0));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine getApiVersion. {0}", e.Message);
            }

            return api_version;
        }

        /// <summary>
        /// AccuLineを開始します。
        /// </summary>
        /// <returns>成功すればtrue、失敗すればfalseを返します。</returns>
        static bool start()
        {
            try
            {
                return api.StartAccuLine();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine start. {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// AccuLineのスナップショットを取得します。
        /// </summary>
        /// <param name="pPath">スナップショットの保存先</param>
        /// <returns>スナップショットの結果を返します。例外が発生した場合は-1を返します。</returns>
        static int takeSnapshot(string pPath)
        {
            try
            {
                return api.TakeSnapshot(pPath);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine takeSnapshot. {0}", e.Message);
                return -1;
            }
        }

        /// <summary>
        /// AccuLineの設定内容を含めて、スナップショットを取得します。
        /// </summary>
        /// <param name="pPath">スナップショットの保存先</param>
        /// <returns>スナップショットの結果を返します。例外が発生した場合は-1を返します。</returns>
        static int takeSnapshotWithInfo(string pPath)
        {
            try
            {
                return api.TakeSnapshotWithInfo(pPath);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: acculine takeSnapshotWithInfo. {0}", e.Message);
                return -1;
            }
        }
    }

    /// <summary>
    /// Shape of a request read from the JSON keys "command" and "args"; Args is null when the
    /// "args" key is absent.
    /// </summary>
    class Data
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("args")]
        public IList<string> Args { get; set; }
    }
}
