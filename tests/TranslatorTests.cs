/*
 * Tests run the offline translator executable under mono as a child process and also use its
 * translator and tokenizer types in-process. The process tests cover the self-test mode and the
 * named-pipe protocol: PING answered by PONG, T with base64 UTF-8 text answered by O with base64
 * text, a client dropped after bad input, QUIT, and exit when a watched parent process ends. The
 * in-process tests check markup shielding and line handling against the model folder beside the
 * executable, and tokenizer piece choice against a tiny vocabulary written to a temporary file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using RALNONO.OfflineTranslator;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>The offline translator as it runs, and the rules of its translator and tokenizer.</summary>
    public sealed class TranslatorTests
    {
        /// <summary>
        /// The Debug net48 build of the translator project must already exist, since every test
        /// either runs it or reads its model folder.
        /// </summary>
        private static readonly string Exe = Repo.PathOf("002_RALNONOOfflineTranslator", "bin", "Debug", "net48", "RALNONO.OfflineTranslator.exe");
        private static readonly string ModelDir = Path.Combine(Path.GetDirectoryName(Exe), "OfflineModel");

        private static Process Start(string args)
        {
            // The path is quoted so that a directory containing spaces stays one argument, and
            // UseShellExecute must be false for EnvironmentVariables to reach the child.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
            // MONO_IOMAP=all has mono tolerate differences in path case and separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        [Fact]
        public void SelfTestTranslatesTheSixProbesAndAMissingModelFolderExits2()
        {
            string output;
            Assert.Equal(0, Repo.Run("mono", "\"" + Exe + "\" --self-test", out output));
            Assert.Contains("输入框 => Input box", output);
            Assert.Contains("这也是一个[color=#FF0000]Label[/color] => This is also a [color=#FF0000]Label[/color]", output);
            Assert.Contains("[size=10] [color=#D06508]Artisan[/color] skill increased.", output);
            // Splitting on the arrow gives one more part than there are arrows, so six translated
            // lines give seven parts and a count of 6.
            Assert.Equal(6, output.Split(new[] { " => " }, StringSplitOptions.None).Length - 1);

            // Exit code 2 marks a missing model directory rather than a translation failure.
            Assert.Equal(2, Repo.Run("mono", "\"" + Exe + "\" --self-test --model-dir /nonexistent", out output));
            Assert.Contains("OfflineModel directory not found", output);
        }

        private static NamedPipeClientStream Connect(string pipe)
        {
            NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            // Waits up to 20 seconds for the server to create the pipe.
            client.Connect(20000);
            return client;
        }

        [Fact]
        public void PipeAnswersPingAndTranslationsDropsABadClientServesTheNextAndQuits()
        {
            // Eight hex characters of a fresh GUID keep this pipe name apart from other runs.
            string pipe = "ralnono-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Process server = Start("--pipe " + pipe))
            {
                // No byte-order mark is written, so the first line the server reads starts
                // directly with PING.
                UTF8Encoding utf8 = new UTF8Encoding(false);
                NamedPipeClientStream first = Connect(pipe);
                {
                    StreamReader reader = new StreamReader(first, utf8);
                    StreamWriter writer = new StreamWriter(first, utf8) { AutoFlush = true };
                    writer.WriteLine("PING");
                    Assert.Equal("PONG", reader.ReadLine());
                    // HELLO gets no reply line; otherwise the next ReadLine would not return the O
                    // line.
                    writer.WriteLine("HELLO");
                    // Base64 lets the embedded newline travel inside one protocol line.
                    writer.WriteLine("T\t" + Convert.ToBase64String(utf8.GetBytes("[color=#FF0000]输入框[/color]\n灰烬")));
                    string reply = reader.ReadLine();
                    Assert.StartsWith("O\t", reply);
                    // Substring(2) skips the "O" and tab prefix.
                    Assert.Equal("[color=#FF0000]Input box[/color]\nAshes", utf8.GetString(Convert.FromBase64String(reply.Substring(2))));
                    writer.WriteLine("T\tnot base64!");
                    // The server drops this client: end of stream, or a reset by the peer.
                    string dropped = null;
                    // End of stream makes ReadLine return null, and a reset throws IOException
                    // with dropped still null, so either case passes.
                    try { dropped = reader.ReadLine(); first.Dispose(); }
                    catch (IOException) { }
                    Assert.Null(dropped);
                }

                // A connection made while the server still closes the dropped one is reset; the
                // client then tries again, as the plug-in's does.
                for (int attempt = 0; ; attempt++)
                {
                    // Attempts run from 0 to 20 with 100 ms pauses; at attempt 20 the filter fails
                    // and the IOException ends the test.
                    try
                    {
                        using (NamedPipeClientStream client = Connect(pipe))
                        {
                            StreamReader reader = new StreamReader(client, utf8);
                            StreamWriter writer = new StreamWriter(client, utf8) { AutoFlush = true };
                            writer.WriteLine("PING");
                            Assert.Equal("PONG", reader.ReadLine());
                            // QUIT should stop the server with exit code 0, which is checked
                            // below.
                            writer.WriteLine("QUIT");
                        }
                        break;
                    }
                    catch (IOException) when (attempt < 20) { System.Threading.Thread.Sleep(100); }
                }
                Assert.True(server.WaitForExit(20000));
                Assert.Equal(0, server.ExitCode);
            }
        }

        [Fact]
        public void ServiceExitsWhenItsParentProcessEnds()
        {
            // The sleep process only serves as a parent that can be killed on demand.
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (Process server = Start("--parent-pid " + parent.Id))
            {
                // The pipe name embeds the parent id; connecting confirms the server is up before
                // the kill, so the HasExited check is meaningful.
                using (NamedPipeClientStream client = Connect("ralnono-offline-mt-" + parent.Id)) { }
                Assert.False(server.HasExited);
                parent.Kill();
                Assert.True(server.WaitForExit(20000));
            }
        }

        [Fact]
        public void MarkupIsShieldedAndRestoredLocksAndPostFixesApplyAndOutputIsCleaned()
        {
            using (MarianOnnxTranslator translator = new MarianOnnxTranslator(ModelDir))
            {
                // Outer wrapper peeled; sibling spans shielded whole with their own text translated.
                Assert.Equal("[color=#a]Input box[/color] and [color=#b]Ashes[/color]", translator.TranslateText("[color=#a]输入框[/color]与[color=#b]灰烬[/color]"));
                // A sentinel already in the text is skipped, so the original "K1" survives.
                Assert.Equal("K1 [color=#f00]Input box[/color]", translator.TranslateText("K1 [color=#f00]输入框[/color]"));
                // Slots and standalone tags pass through; the lock keeps its English whole.
                Assert.Equal("{0} Rare Materials <br>", translator.TranslateText("{0}稀有材料<br>"));
                // The post-fix replaces the whole phrase; the source's sentence end keeps the period.
                Assert.Equal("Example Background.", translator.TranslateText("演示经历。"));
                // Lines translate one at a time; empty lines and CRLF come back as plain newlines.
                Assert.Equal("Input box\n\nAshes", translator.TranslateText("输入框\r\n\r\n灰烬"));
                // Text with no Chinese comes back unchanged.
                Assert.Equal("Label only", translator.TranslateText("Label only"));
            }
        }

        [Fact]
        public void TokenizerEncodesTheBestPiecesWithUnknownsAndDecodesWithoutMarkers()
        {
            string vocab = Path.Combine(Repo.TempDir(), "vocab.tsv");
            // Each line is id, score and piece; U+2581 marks a word start, and the lines with an
            // empty score are the special and fixed pieces.
            File.WriteAllText(vocab, "0\t\t</s>\n1\t\t<unk>\n2\t-1\t\u2581ab\n3\t-2\t\u2581a\n4\t-2\tb\n5\t\t\u2581Hello\n6\t\t,\n");
            UnigramTokenizer tokenizer = UnigramTokenizer.Load(vocab);
            // The single piece "▁ab" scores -1, better than "▁a" plus "b" at -4, and id 0 (</s>)
            // is appended.
            Assert.Equal(new long[] { 2, 0 }, tokenizer.Encode("ab"));
            // "x" matches no piece and becomes id 1, between "▁a" and "▁ab".
            Assert.Equal(new long[] { 3, 1, 2, 0 }, tokenizer.Encode("ax ab"));
            // Input of only spaces yields just the end marker.
            Assert.Equal(new long[] { 0 }, tokenizer.Encode("  "));
            // Ids 0, 1 and the out-of-range 65000 add no text; U+2581 becomes a space and the
            // leading one is dropped.
            Assert.Equal("Hello, Hello", tokenizer.Decode(new[] { 5, 6, 5, 1, 0, 65000 }));
        }
    }
}
