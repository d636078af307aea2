/*
 * These are unit tests of FP's framing. Printer wires an FP to a port that reads canned reply
 * bytes and writes to a MemoryStream. Reply builds a correct reply, and Error sends "hX" and
 * returns the resulting FPException's code.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Normevio;
using Xunit;

namespace Tests {
    /// <summary>FP's framing, against a port that answers with given bytes once a command is written.</summary>
    public class FPTests {
        /// <summary>
        /// LENH is 0, so data must stay under 256 bytes; a nonzero checksumError is added to the
        /// right sum to spoil the CS.
        /// </summary>
        static byte[] Reply(byte seq, byte ste2, string data, int checksumError = 0) {
            var body = new byte[] { seq, 0x40, ste2, 0, (byte) data.Length }.Concat(Encoding.ASCII.GetBytes(data)).ToArray();
            return new[] { FP.STX }.Concat(body).Concat(new[] { (byte) (body.Sum(b => b) + checksumError), FP.ETX }).ToArray();
        }

        static FP Printer(MemoryStream sent, params byte[][] replies) {
            var answers = new MemoryStream(replies.SelectMany(r => r).ToArray());
            // Reply bytes count as available only once a command has been written.
            return new FP { port = new SerialPort(answers, sent, null, () => sent.Length > 0 && answers.Position < answers.Length, null) { ReadTimeout = 300 } };
        }

        static int Error(params byte[][] replies) =>
            Assert.Throws<FPException>(() => Printer(new MemoryStream(), replies).SendCommandGetString("hX")).ErrorCode;

        [Fact]
        public void SendCommandFramesAndSendsAgainAfterNack() {
            var sent = new MemoryStream();
            Assert.Equal("12;ab", Printer(sent, new[] { FP.NACK }, Reply(0x20, 0, "12;ab")).SendCommandGetString("hX{{"));
            // seq steps from its start of 0x1F to 0x20, and LEN 2 counts 'X' and the single brace.
            // CS is 32+104+2+88+123 = 349, less 256, giving 93. The NACK makes FP send this same
            // frame twice.
            var frame = new byte[] { 0x02, 0x20, (byte) 'h', 0, 2, (byte) 'X', (byte) '{', 0x20 + 'h' + 2 + 'X' + '{' - 256, 0x03 };
            Assert.Equal(frame.Concat(frame), sent.ToArray());
        }

        [Fact]
        public void SendCommandReportsBadReplies() {
            Assert.Equal((int) FPLibError.CRC, Error(Reply(0x20, 0, "ab", 1)));
            // It takes four NACKs to exhaust FP: one for the first send and one for each of the
            // Retries (3) resends.
            Assert.Equal((int) FPLibError.NACK, Error(Enumerable.Repeat(new[] { FP.NACK }, 4).ToArray()));
            Assert.Equal((int) FPLibError.NBL_NOT_SAME, Error(Reply(0x21, 0, "")));
            // With no reply bytes at all, the read times out.
            Assert.Equal((int) FPLibError.TIMEOUT, Error());
            var fp = Printer(new MemoryStream(), Reply(0x20, 3, ""));
            Assert.Equal(3, Assert.Throws<FPException>(() => fp.SendCommandGetString("hX")).ErrorCode);
            // The raw reply is kept even though STE2 makes SendCommand throw.
            Assert.Equal(3, fp.LastFullRespRaw[3]);
        }
    }
}
