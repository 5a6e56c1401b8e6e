using System;
using System.Collections.Generic;
using System.Diagnostics;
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

        private static atrustasign Unit(params string[] settings)
        {
            var configuration = new Dictionary<string, object>();
            for (int i = 0; i < settings.Length; i += 2)
            {
                configuration.Add(settings[i], settings[i + 1]);
            }
            return new atrustasign(configuration);
        }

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
                var random = new Random(7);
                for (int i = 0; i < 40; i++)
                {
                    var data = new byte[1 + random.Next(200)];
                    random.NextBytes(data);
                    var signature = i % 2 == 0 ? unit.Sign(data) : unit.EndSign(unit.BeginSign(data, null, null));
                    Assert.True(Cards.SignedBy(cert, data, signature));
                    Assert.True(unit.Verify(data, signature));
                    Assert.True(unit.Verify(data, Cards.Der(signature), true));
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
            }
        }

        [Theory]
        [InlineData("0x1A2B")]
        [InlineData("6699")]
        public void TheSerialNumberPicksTheCard(string serialnumber)
        {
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

        [Theory]
        [InlineData(null, "reader", "0")]
        [InlineData("reader A", "reader", "1")]
        [InlineData("reader A", "serialnumber", "0x1a2c")]
        [InlineData("empty reader", "reader", "0")]
        public void WithoutAMatchingCardTheUnitHasNoCard(string reader, string key, string value)
        {
            if (reader == "reader A")
            {
                cards.PutCard(reader, 0x1a2b);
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
                Assert.Throws<Exception>(() => unit.Verify(new byte[] { 1 }, new byte[64]));
            }
        }

        [Fact]
        public void TheWatchdogTakesUpACardPutInLater()
        {
            cards.Reader("reader A");
            using (var unit = Unit("reader", "0"))
            {
                Assert.Null(unit.Certificate());
                var cert = cards.PutCard("reader A", 0x1a2b);
                Assert.True(WaitFor(() => unit.Certificate() != null, 40));
                Assert.Equal(cert.GetEncoded(), unit.Certificate());
                var data = new byte[] { 1, 2, 3 };
                Assert.True(Cards.SignedBy(cert, data, unit.Sign(data)));
            }
        }

        [Fact]
        public void TheHealthCheckDropsACardWhoseSerialNoLongerMatches()
        {
            cards.PutCard("reader A", 0x1a2b);
            using (var unit = Unit("serialnumber", "0x1a2b", "healthcheck", "true"))
            {
                Assert.NotNull(unit.Certificate());
                cards.PutCard("reader A", 0x1a2c);
                Assert.True(WaitFor(() => unit.Certificate() == null, 40));
                Assert.Null(unit.ZDA());
                Assert.Null(unit.Sign(new byte[] { 1, 2, 3 }));
            }
        }

        [Fact]
        public void AfterDisposeTheLibraryIsUnloadedAndSignReturnsNull()
        {
            cards.PutCard("reader A", 0x1a2b);
            var unit = Unit("reader", "0");
            Assert.NotNull(unit.Sign(new byte[] { 1 }));
            unit.Dispose();
            Assert.Null(unit.Sign(new byte[] { 1 }));
        }
    }
}
