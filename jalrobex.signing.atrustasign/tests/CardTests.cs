/*
 * Drives atrustasign end to end against the a.sign client of Cards, whose readers are folders
 * holding a key and a certificate. xUnit builds this class anew for each test, so each test starts
 * with a fresh reader folder and no client settings file, and Dispose removes both again. Unit
 * turns key/value pairs into the configuration. The tests pick cards by reader index, fixed reader
 * or serial number, sign and verify, cover the cases that leave no card, put cards in or swap them
 * while the unit runs, and check the unit after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace jalrobex.signing.tests
{
    public class CardTests : IDisposable
    {
        private readonly Cards cards = new Cards();

        public void Dispose()
        {
            cards.Dispose();
        }

        /// <summary>
        /// Settings alternate key and value, so ("reader", "0") gives one entry; an odd count
        /// throws IndexOutOfRangeException, and a repeated key makes Add throw.
        /// </summary>
        private static atrustasign Unit(params string[] settings)
        {
            var configuration = new Dictionary<string, object>();
            for (int i = 0; i < settings.Length; i += 2)
            {
                configuration.Add(settings[i], settings[i + 1]);
            }
            return new atrustasign(configuration);
        }

        /// <summary>
        /// Polls every half second until the condition holds or the time is up, then asks once
        /// more, so a condition met at the last moment still counts and the result is that final
        /// answer.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var waited = Stopwatch.StartNew();
            while (!condition() && waited.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(500);
            }
            return condition();
        }

        [Fact]
        public void CertificateAndZdaOfTheCardInUse()
        {
            var cert = cards.PutCard("reader A", 0x1a2b);
            using (var unit = Unit("reader", "0"))
            {
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                // The Begin/End pair is called with no callback or state and must give the same
                // bytes as the plain call.
                Assert.Equal(cert.GetEncoded(), unit.EndCertificate(unit.BeginCertificate(null, null)));
                Assert.Equal("AT1", unit.ZDA());
                Assert.Equal("AT1", unit.EndZDA(unit.BeginZDA(null, null)));
            }
        }

        [Fact]
        public void SignaturesAreMadeByTheCardAndVerify()
        {
            var cert = cards.PutCard("reader A", 0x1a2b);
            using (var unit = Unit("reader", "0"))
            {
                // A fixed seed keeps the 40 inputs the same on each run; lengths run from 1 to 200
                // bytes, since Next(200) yields 0 to 199.
                var random = new Random(7);
                for (int i = 0; i < 40; i++)
                {
                    var data = new byte[1 + random.Next(200)];
                    random.NextBytes(data);
                    var signature = i % 2 == 0 ? unit.Sign(data) : unit.EndSign(unit.BeginSign(data, null, null));
                    Assert.True(Cards.SignedBy(cert, data, signature));
                    Assert.True(unit.Verify(data, signature));
                    // Cards.Der re-encodes the 64-byte r‖s signature as a DER sequence of two
                    // integers, which Verify must also accept when its third argument is true.
                    Assert.True(unit.Verify(data, Cards.Der(signature), true));
                    // Flipping the lowest bit of the first byte must make the same signature fail.
                    data[0] ^= 1;
                    Assert.False(unit.Verify(data, signature));
                }
            }
        }

        [Fact]
        public void VerifySignatureChecksEachSignatureAndKeepsTheCard()
        {
            var cert = cards.PutCard("reader A", 0x1a2b);
            using (var unit = Unit("reader", "0", "verifysignature", "true"))
            {
                for (int i = 0; i < 30; i++)
                {
                    var data = Guid.NewGuid().ToByteArray();
                    Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
                }
                Assert.Equal("AT1", unit.ZDA());
            }
        }

        [Fact]
        public void AReaderFixedInTheClientSettingsIsUsedAlone()
        {
            cards.PutCard("reader A", 1);
            var cert = cards.PutCard("reader B", 2);
            cards.FixReaderInClientSettings("reader B");
            using (var unit = Unit("reader", "0"))
            {
                // Reader A also holds a card, yet the fixed name leaves reader B as the only
                // entry.
                Assert.Equal(new[] { "reader B" }, unit.ReaderList);
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                var data = new byte[] { 1, 2, 3 };
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
            }
        }

        [Fact]
        public void TheReaderIndexPicksTheCard()
        {
            cards.PutCard("reader A", 1);
            var cert = cards.PutCard("reader B", 2);
            // Index 1 is the second entry of ReaderList, reader B; the version setting ends up in
            // the client settings file, as checked below.
            using (var unit = Unit("reader", "1", "asignclientversion", "1.3.2.99"))
            {
                Assert.Equal(new[] { "reader A", "reader B" }, unit.ReaderList);
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                var data = new byte[] { 1, 2, 3 };
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
                // The reader is set in the client settings for each signature only, then reset.
                var settings = System.IO.File.ReadAllText(Cards.ConfigFile);
                Assert.Contains("<Version>1.3.2.99</Version>", settings);
                Assert.Contains("<ReaderName>*</ReaderName>", settings);
                // Nor may any other user write to them.
                var stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + Cards.ConfigFile) { RedirectStandardOutput = true, UseShellExecute = false });
                // stat prints the mode in octal, parsed here with base 8; bit 2 is write
                // permission for others, so a mode of 644 gives 420, and 420 & 2 = 0.
                Assert.Equal(0, Convert.ToInt32(stat.StandardOutput.ReadToEnd().Trim(), 8) & 2);
            }
        }

        /// <summary>
        /// Both forms name one serial: 0x1A2B is 4096 + 2560 + 32 + 11 = 6699, so hex and decimal
        /// input must both pick the card in reader B and pass over the empty reader 0.
        /// </summary>
        [Theory]
        [InlineData("0x1A2B")]
        [InlineData("6699")]
        public void TheSerialNumberPicksTheCard(string serialnumber)
        {
            cards.Reader("reader 0");
            cards.PutCard("reader A", 0x1a2a);
            var cert = cards.PutCard("reader B", 0x1a2b);
            cards.PutCard("reader C", 0x1a2c);
            using (var unit = Unit("serialnumber", serialnumber))
            {
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                var data = new byte[] { 1, 2, 3 };
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
            }
        }

        /// <summary>
        /// Five cases with no usable card: no reader at all, index 1 with a single reader, a serial
        /// (0x1a2c) that no card carries, a reader with no card, and a card whose key was spoiled.
        /// </summary>
        [Theory]
        [InlineData(null, "reader", "0")]
        [InlineData("reader A", "reader", "1")]
        [InlineData("reader A", "serialnumber", "0x1a2c")]
        [InlineData("empty reader", "reader", "0")]
        [InlineData("card that cannot sign", "reader", "0")]
        public void WithoutAMatchingCardTheUnitHasNoCard(string reader, string key, string value)
        {
            if (reader == "reader A")
            {
                cards.PutCard(reader, 0x1a2b);
            }
            else if (reader == "card that cannot sign")
            {
                cards.PutCard(reader, 0x1a2b);
                cards.BreakKey(reader);
            }
            else if (reader != null)
            {
                cards.Reader(reader);
            }
            using (var unit = Unit(key, value))
            {
                Assert.Null(unit.Certificate());
                Assert.Null(unit.ZDA());
                Assert.Null(unit.Sign(new byte[] { 1, 2, 3 }));
                // Assert.Throws demands exactly System.Exception, not a subtype.
                Assert.Throws<Exception>(() => unit.Verify(new byte[] { 1 }, new byte[64]));
            }
        }

        [Fact]
        public void TheWatchdogTakesUpACardPutInLaterOrSwappedIn()
        {
            cards.Reader("reader A");
            using (var unit = Unit("reader", "0", "verifysignature", "true"))
            {
                // Reader A starts empty, so the unit begins without a card; the card put in next
                // must show up within 40 seconds.
                Assert.Null(unit.Certificate());
                var cert = cards.PutCard("reader A", 0x1a2b);
                Assert.True(WaitFor(() => unit.Certificate() != null, 40));
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                var data = new byte[] { 1, 2, 3 };
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
                // The new card's signature fails against the old card's key, which drops the card;
                // taken up again, the new card is verified with its own key.
                cert = cards.PutCard("reader A", 0x1a2c);
                Assert.Null(unit.Sign(data));
                Assert.True(WaitFor(() => unit.Certificate() != null, 40));
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
            }
        }

        [Fact]
        public void TheHealthCheckKeepsAMatchingCardAndDropsOneWhoseSerialNoLongerMatches()
        {
            var cert = cards.PutCard("reader A", 0x1a2b);
            using (var unit = Unit("serialnumber", "6699", "healthcheck", "true"))
            {
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                // Initialized again, the unit would take up the card in reader B.
                var other = cards.PutCard("reader B", 0x1a2c);
                cards.FixReaderInClientSettings("reader B");
                // As the test's name says, the health check must keep the card in reader A through
                // this 35-second wait, even though reader B is now fixed in the client settings.
                Thread.Sleep(35000);
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                cards.PutCard("reader A", 0x1a2d);
                // Serial 0x1a2d is 6701, no longer 6699; the unit must then report reader B's
                // certificate within 40 seconds, and ?? supplies an empty array while Certificate
                // gives null.
                Assert.True(WaitFor(() => other.GetEncoded().SequenceEqual(unit.Certificate() ?? new byte[0]), 40));
            }
        }

        [Fact]
        public void AfterDisposeTheLibraryIsUnloadedAndSignReturnsNull()
        {
            cards.PutCard("reader A", 0x1a2b);
            // Kept out of a using block so that Dispose can be called midway and Sign tried once
            // more afterwards.
            var unit = Unit("reader", "0");
            Assert.NotNull(unit.Sign(new byte[] { 1 }));
            unit.Dispose();
            Assert.Null(unit.Sign(new byte[] { 1 }));
        }
    }
}
