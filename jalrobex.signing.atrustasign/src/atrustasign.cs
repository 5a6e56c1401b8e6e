/*
 * Exposes a smart-card signature device through a WCF service contract. The outer class picks a
 * card reader, caches the card's signer certificate and signs data through a PKCS#11-style native
 * library that is loaded at runtime. The constructor runs DoInitialize once and then starts a
 * one-shot watchdog timer that re-arms itself; on each tick it rechecks the card when health
 * checks are on, and it reinitializes whenever no certificate is cached. DoInitialize, Sign and
 * the watchdog coordinate through named system semaphores on Windows and FileLock objects on Mono,
 * with one lock for initialization and one per reader. RKWrapper chooses one of four variants of
 * each native call by unmanaged long size and struct packing, and InternalWrapper supplies the
 * marshalling structs, delegates and platform-specific library loader. clearCard resets the shared
 * card fields, and every caller reads a null cert as "no card".
 */
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using System.Xml.Linq;
using jalrobex.ifPOS;

namespace jalrobex.signing
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF send every call to this one instance, so the card
    /// fields below are shared by all concurrent callers and by the watchdog's timer thread; the
    /// named locks are what keep reader access one at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class atrustasign : jalrobex.ifPOS.v0.IATSSCD, IDisposable
    {        
        /// <summary>
        /// Static, so every instance and the nested RKWrapper log through the same client; the
        /// wrapper's getReader, Sign and library-loading code write their traces and exceptions
        /// here as well.
        /// </summary>
        private static TelemetryClient telemetryClient = new TelemetryClient();

        /// <summary>
        /// Holds the loaded native library and its entry points. DoInitialize replaces it on every
        /// run, and sets it to null when initialization fails, which makes Verify throw until a
        /// later run succeeds.
        /// </summary>
        private atrustasign.RKWrapper asignwrapper = null;
        /// <summary>
        /// Slot ID returned by InitReader for the selected reader. The watchdog health check
        /// dereferences it with .Value while cert is non-null, and clearCard nulls it together with
        /// cert.
        /// </summary>
        private ulong? readerSlot = null;
        /// <summary>
        /// Name of the reader in use, as reported by the native library's slot description or the
        /// client configuration. Sign trims it to build the per-reader lock name, and it only does
        /// so after checking that cert is non-null; clearCard nulls both at once.
        /// </summary>
        private string selectedReader = null;
        /// <summary>
        /// Set from the "verifysignature" configuration entry. When true, the test signature in
        /// DoInitialize and every signature in Sign are checked with Verify against the card
        /// certificate's public key before they are accepted.
        /// </summary>
        private bool verifySignature = false;

        /// <summary>
        /// Returns the array DoInitialize last stored: every hardware slot name when the reader is
        /// chosen here, or a single-element array when the signing client's own configuration names
        /// a fixed reader. It stays null if initialization failed before that point.
        /// </summary>
        public string[] ReaderList
        {
            get
            {
                return readers;
            }
        }

        /// <summary>
        /// Never null after construction. The outer class reads the keys "verifysignature",
        /// "healthcheck", "reader" and "serialnumber"; the whole dictionary is also handed to
        /// RKWrapper.Sign, which looks up "asignclientversion" without regard to case.
        /// </summary>
        protected Dictionary<String, Object> Configuration { get; private set; }

        /// <summary>
        /// Evaluated once per instance by checking whether the Mono runtime type exists. It chooses
        /// FileLock over a named Semaphore everywhere a lock is taken, because the "Global\" named
        /// objects used on the other path are a Windows feature.
        /// </summary>
        private Boolean isRunningOnMono
        {
            get;
        } = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// One-shot timer. AutoReset is false and the handler restarts it in its finally block, so
        /// checks never overlap, and the next check starts 30 seconds after the previous one
        /// finished.
        /// </summary>
        System.Timers.Timer watchdog;
        /// <summary>
        /// Lock wait time in milliseconds. The timeout messages divide it by 1000, so with 60000
        /// they report "60s".
        /// </summary>
        private int readerTimeout = 60000;
        /// <summary>
        /// Watchdog period in milliseconds, measured from the end of one check to the start of the
        /// next.
        /// </summary>
        private int watchdogTimeout = 30000;
        /// <summary>
        /// Set from the "healthcheck" configuration entry. When true, each watchdog tick re-reads
        /// the certificate from the card while a card is cached.
        /// </summary>
        private bool healthCheck = false;

        /// <summary>
        /// Reader names from the last DoInitialize. The numbers logged for them are the indexes
        /// that the "reader" configuration entry selects.
        /// </summary>
        protected string[] readers = null;
        /// <summary>
        /// DER bytes of the card's signer certificate as read from the card. A null value means "no
        /// card" to Sign, to the watchdog and to the cert == null step in DoInitialize.
        /// </summary>
        protected byte[] cert = null;
        /// <summary>
        /// Value returned by ZDA(). DoInitialize sets it to "AT1" after it acquires the init lock
        /// and clears the card, and clearCard sets it back to null.
        /// </summary>
        protected string zda = "ZDA";
        /// <summary>
        /// ECDSA verifier that Verify builds from the certificate's public key on first use. It is
        /// reused for later calls until clearCard drops it.
        /// </summary>
        private ISigner verifier;

        /// <summary>
        /// Forwards to the two-argument constructor with forceInit set to false.
        /// </summary>
        public atrustasign(Dictionary<String, Object> configuration) : this(configuration, false) { }
        /// <summary>
        /// Construction always succeeds. An exception from the first DoInitialize is only sent to
        /// telemetry, and the watchdog retries initialization on later ticks while cert stays null.
        /// </summary>
        public atrustasign(Dictionary<String, Object> configuration, Boolean forceInit) {
            Configuration = configuration;
            // A null dictionary is replaced by an empty one, so the ContainsKey lookups below and
            // in DoInitialize never see null.
            if (Configuration == null)
            {
                Configuration = new Dictionary<String, Object>();
            }

            if (Configuration.ContainsKey("verifysignature"))
            {
                // TryParse accepts "true" or "false" in any case. Any other text, such as "yes" or
                // "1", leaves the flag false, because TryParse writes false to the out field when
                // it fails.
                Boolean.TryParse(Configuration["verifysignature"].ToString(), out verifySignature);
            }
            if (Configuration.ContainsKey("healthcheck"))
            {
                Boolean.TryParse(Configuration["healthcheck"].ToString(), out healthCheck);
            }

            try
            {
                // Runs under the init lock. On failure it has already unloaded the wrapper and
                // cleared the card before the exception reaches this catch.
                DoInitialize();
            }
            catch (Exception e)
            {
                telemetryClient.TrackException(e);
            }

            // The timer is created after the first initialization attempt, so the first watchdog
            // check cannot run while the constructor is still inside DoInitialize.
            watchdog = new System.Timers.Timer(watchdogTimeout);
            // With AutoReset false the timer fires once per Start, and the handler's finally block
            // starts it again.
            watchdog.AutoReset = false;
            watchdog.Elapsed += Watchdog_Elapsed;
            watchdog.Start();
        }

        /// <summary>
        /// Each tick does three things in order: it waits for any running initialization to finish,
        /// it runs the optional health check under the reader lock, and it reinitializes if no
        /// certificate is cached. Every exception is sent to telemetry, and the timer is restarted
        /// in all cases.
        /// </summary>
        private void Watchdog_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // waitForInitReader takes the init lock and releases it at once. This call
                // therefore only waits, up to 60 seconds, until a DoInitialize running in this
                // process or in another one has finished.
                if (!waitForInitReader())
                {
                    throw new Exception(string.Format("waitForInitReader lock timed out after {0}s", readerTimeout / 1000));
                }

                // The health check runs only while a certificate is cached. After clearCard, the
                // cert == null step below handles recovery instead.
                if (healthCheck
                    && cert != null)
                {
                    Semaphore aSemaphore = null;
                    FileLock lockFile = null;
                    // Built the same way as in Sign, from the trimmed reader name. A health check
                    // and a signature on the same reader therefore exclude each other, and on
                    // Windows the "Global\" prefix extends this across processes and sessions.
                    String globalLock = string.Format("jalrobex.signing.reader{0}", selectedReader.Trim());
                    if (isRunningOnMono)
                    {
                        lockFile = new FileLock(globalLock);
                    }
                    else
                    {
                        // Initial and maximum count are both 1, and the constructor opens the
                        // existing system semaphore if another holder created it first. The
                        // semaphore therefore works as a cross-process mutex keyed by reader name.
                        aSemaphore = new Semaphore(1, 1, string.Format("Global\\{0}", globalLock));
                    }

                    bool locked = false;
                    try
                    {
                        if (isRunningOnMono)
                        {
                            locked = lockFile.WaitOne(readerTimeout);
                        }
                        else
                        {
                            try
                            {
                                // WaitOne returns false after readerTimeout milliseconds without
                                // the lock. That false value reaches the TimeoutException below.
                                locked = aSemaphore.WaitOne(readerTimeout);
                            }
                            catch (AbandonedMutexException)
                            {
                                // This exception is treated as a successful acquisition, so the
                                // finally block releases the handle.
                                locked = true;
                            }
                        }
                        // The timeout is thrown inside this try, so the catch below clears the
                        // card, and the cert == null step then reinitializes within the same tick.
                        if (!locked)
                        {
                            throw new TimeoutException(string.Format("Reader {0} lock timed out after {1}s", selectedReader, readerTimeout / 1000));
                        }

                        // Reads the certificate from the card again through the cached slot. A
                        // removed card or a failed session makes the wrapper throw, and the catch
                        // below then clears the card.
                        var ret = asignwrapper.GetReaderCertificate(readerSlot.Value);
                        // Without a configured serial number, the bytes just read are discarded
                        // and the cached certificate is kept. In that case the check only proves
                        // that the card can still be read.
                        if (Configuration.ContainsKey("serialnumber")
                           && Configuration["serialnumber"] != null
                           && Configuration["serialnumber"].ToString().Length > 0)
                        {
                            bool validSerialnumber = false;
                            X509CertificateParser certparser = new X509CertificateParser();
                            // ReadCertificates returns every certificate encoded in the bytes. The
                            // loop below accepts the card if any one of them has the configured
                            // serial.
                            System.Collections.ICollection certs = certparser.ReadCertificates(ret);
                            // The configured value is read as in DoInitialize, 0x-prefixed hex or
                            // decimal, so "0x1a2b", "0x01A2B" and "6699" all match serial 6699.
                            String serialnumber = Configuration["serialnumber"].ToString();
                            BigInteger configuredSerialnumber = serialnumber.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? new BigInteger(serialnumber.Substring(2), 16) : new BigInteger(serialnumber, 10);

                            foreach (X509Certificate ccert in certs)
                            {
                                // Compares the numeric values with BigInteger.Equals, and stops at
                                // the first match. An empty collection leaves validSerialnumber
                                // false, which leads to the exception below.
                                validSerialnumber = ccert.SerialNumber.Equals(configuredSerialnumber);
                                if (validSerialnumber)
                                {
                                    break;
                                }
                            }

                            if (validSerialnumber)
                            {
                                // A matching card refreshes the cached certificate with the bytes
                                // just read.
                                cert = ret;
                            }
                            else
                            {
                                // A different card in the same reader is handled like a missing
                                // card. The catch below clears it, and DoInitialize then searches
                                // all readers for the configured serial again.
                                throw new Exception("Serial number different from the configured one!");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Every failure in the health check, a lock timeout included, clears the
                        // card, so the cert == null step that follows in the same tick runs a full
                        // reinitialization.
                        clearCard();
                    }
                    finally
                    {
                        // Release is called only when the wait succeeded; the handles are disposed
                        // either way.
                        if (locked)
                        {
                            if (isRunningOnMono)
                            {
                                lockFile.Release();
                            }
                            else
                            {
                                aSemaphore.Release();
                            }
                        }
                        lockFile?.Dispose();
                        aSemaphore?.Dispose();
                    }
                }

                // The certificate is null either because earlier initialization failed or because
                // the health check just cleared it. DoInitialize takes the init lock itself, and
                // any exception from it reaches the outer catch.
                if (cert == null)
                {
                    DoInitialize();
                }
            }
            catch (Exception ex)
            {
                telemetryClient.TrackException(ex);
            }
            finally
            {
                // Restarting in finally keeps the watchdog running after failures, so a card that
                // was missing at startup is picked up on a later tick.
                watchdog.Start();
            }
        }

        /// <summary>
        /// Returns true when the init lock could be acquired within readerTimeout, and releases it
        /// before returning. Any timeout or exception gives false, so callers use the result as a
        /// gate rather than as a held lock.
        /// </summary>
        private Boolean waitForInitReader()
        {
            // Same lock name as in DoInitialize. Waiting on it blocks while initialization runs
            // anywhere on the machine.
            String globalLockname = "jalrobex.signing.initReader";
            if (isRunningOnMono)
            {
                // The using block disposes the file lock after the finally block below has
                // released it.
                using (FileLock lockFile = new FileLock(globalLockname))
                {
                    bool locked = false;
                    try
                    {
                        locked = lockFile.WaitOne(readerTimeout);
                        // The return value is computed first; the finally block then releases the
                        // lock before control leaves the method.
                        return locked;
                    }
                    catch
                    {
                        // Any exception from the lock wait counts as not acquired.
                        return false;
                    }
                    finally
                    {
                        if (locked)
                        {
                            lockFile.Release();
                        }
                    }
                }
            }
            else
            {
                // The "Global\" prefix places the semaphore in the machine-wide namespace, so
                // services in other sessions share it.
                using (Semaphore aSemaphore = new Semaphore(1, 1, string.Format("Global\\{0}", globalLockname)))
                {
                    bool locked = false;
                    try
                    {
                        try
                        {
                            locked = aSemaphore.WaitOne(readerTimeout);
                        }
                        catch (AbandonedMutexException)
                        {
                            // This exception is treated as an acquired lock, so the finally block
                            // releases it.
                            locked = true;
                        }
                        return locked;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if (locked)
                        {
                            aSemaphore.Release();
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Runs under the init lock. It clears the card, loads a fresh wrapper, picks a reader (a
        /// fixed reader from the signing client's configuration, the configured reader index, or a
        /// search by serial number), reads the certificate, logs its serial and makes a test
        /// signature. Any failure unloads and nulls the wrapper, clears the card and rethrows; the
        /// lock is released in finally.
        /// </summary>
        protected void DoInitialize()
        {
            Semaphore aSemaphore = null;
            FileLock lockFile = null;
            String globalLockname = "jalrobex.signing.initReader";
            if (isRunningOnMono)
            {
                lockFile = new FileLock(globalLockname);
            }
            else
            {
                // Initial and maximum count of 1, so only one holder at a time on the machine can
                // run initialization.
                aSemaphore = new Semaphore(1, 1, string.Format("Global\\{0}", globalLockname));
            }
            bool locked = false;
            try
            {
                if (isRunningOnMono)
                {
                    locked = lockFile.WaitOne(readerTimeout);
                }
                else
                {
                    try
                    {
                        locked = aSemaphore.WaitOne(readerTimeout);
                    }
                    catch (AbandonedMutexException)
                    {
                        locked = true;
                    }
                }
                // A timeout is thrown inside the try block, so the catch below still unloads the
                // wrapper and clears the card. The finally block skips Release because locked is
                // false.
                if (!locked)
                {
                    throw new TimeoutException(string.Format("doinitialize lock timed out after {0}s", readerTimeout / 1000));
                }

                // Clearing first resets readerSlot to null, which the serial search depends on: it
                // stops at the first reader that sets readerSlot, and afterwards it treats a null
                // readerSlot as "not found". It also nulls cert, so the certificate is read again
                // below.
                clearCard();
                // Set after clearCard, which nulls this field. A failure later in this method
                // calls clearCard again and leaves it null.
                zda = "AT1";

                // A new wrapper loads the native library again on every initialization, once the
                // previous one is unloaded; on failure the catch block unloads it and sets it to
                // null.
                if (asignwrapper != null)
                {
                    asignwrapper.UnloadCryptoLibrary();
                }
                asignwrapper = new atrustasign.RKWrapper();

                // getReader returns the reader named in the signing client's own configuration
                // (the XML file on Unix and macOS, the registry elsewhere). It returns "*" when
                // none is set, and the registry path can also give null.
                selectedReader = asignwrapper.getReader();
                // A blank name or "*" means the client configuration has no fixed reader, so the
                // code enumerates the hardware slots and chooses one itself.
                if (string.IsNullOrWhiteSpace(selectedReader)
                   || selectedReader == "*")
                {
                    // GetReaders returns an empty array, not an exception, when the library fails
                    // to load or the slot list cannot be read. The check below therefore covers
                    // both cases with "No reader found".
                    readers = asignwrapper.GetReaders();
                    if (readers == null || readers.Length == 0)
                    {
                        telemetryClient.TrackTrace("No reader found");
                        throw new Exception("No reader found");
                    }
                    telemetryClient.TrackTrace("Readers:");
                    int readerNumber = 0;
                    // The logged index is the position in readers, which is the value the "reader"
                    // configuration entry must hold to pick that reader.
                    foreach (var aReader in readers)
                    {
                        telemetryClient.TrackTrace(string.Format("{0} {1}", readerNumber++, aReader));
                    }
                    // -1 means no index was chosen. It stays -1 when the configured value cannot
                    // be converted, and it is reset to -1 when the value is out of range.
                    int rIndex = -1;
                    if (Configuration.ContainsKey("reader")
                       && Configuration["reader"] != null
                       && Configuration["reader"].ToString().Length > 0)
                    {
                        try
                        {
                            // Convert.ToInt16 turns "1" into 1. Text such as "x" throws
                            // FormatException, and "40000" throws OverflowException; both are
                            // caught and leave -1. A negative value such as "-2" passes through
                            // and later leads to "No selected reader".
                            rIndex = Convert.ToInt16(Configuration["reader"]);
                        }
                        catch (Exception)
                        {
                            telemetryClient.TrackTrace(string.Format("reader value {0} is not a int16", Configuration["reader"]));
                        }
                        // With two readers, the value "2" is at or past the end of the array, so
                        // it is discarded, and the selection below then fails with "No selected
                        // reader".
                        if (rIndex >= readers.Length)
                        {
                            rIndex = -1;
                            telemetryClient.TrackTrace("reader value not valid, set to 0");
                        }
                    }
                    else if (Configuration.ContainsKey("serialnumber")
                        && Configuration["serialnumber"] != null
                        && Configuration["serialnumber"].ToString().Length > 0)
                    {
                        // The serial search runs only when no "reader" entry is configured, so a
                        // reader index takes priority over a serial number.
                        String serialnumber = String.Empty;
                        try
                        {
                            serialnumber = Configuration["serialnumber"].ToString();
                            telemetryClient.TrackTrace(string.Format("Searching card with serialnumber {0}", serialnumber));
                            BigInteger configuredSerialnumber = BigInteger.Zero;
                            if (serialnumber.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            {
                                // Text that is not valid in the chosen base makes the BigInteger
                                // constructor throw. The catch below logs that exception and
                                // rethrows it, which ends initialization.
                                configuredSerialnumber = new BigInteger(serialnumber.Substring(2), 16);
                            }
                            else
                            {
                                configuredSerialnumber = new BigInteger(serialnumber, 10);
                            }
                            // A configured serial of zero skips the search. readerSlot stays null,
                            // and "Card with serialnumber ... not found" follows.
                            if (configuredSerialnumber != BigInteger.Zero)
                            {
                                foreach (var aReader in readers)
                                {
                                    // InitReader is outside the inner try, so a reader name that
                                    // no longer matches a hardware slot ends the whole search
                                    // through the outer catch rather than skipping that reader.
                                    ulong slot = asignwrapper.InitReader(aReader);
                                    byte[] ret;
                                    try
                                    {
                                        ret = asignwrapper.GetReaderCertificate(slot);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A reader without a readable card is skipped, so the
                                        // search goes on in the next reader.
                                        telemetryClient.TrackTrace(string.Format("reader {0}: {1}", aReader, ex.Message));
                                        continue;
                                    }
                                    X509CertificateParser certparser = new X509CertificateParser();
                                    System.Collections.ICollection certs = certparser.ReadCertificates(ret);

                                    foreach (X509Certificate ccert in certs)
                                    {
                                        telemetryClient.TrackTrace(string.Format("Found card with serialnumber 0x{0}", ccert.SerialNumber.ToString(16)));
                                        // Compares the decimal string forms, which matches numeric
                                        // equality. A configured "0x1A2B" and a card serial of
                                        // 6699 both give "6699".
                                        if (ccert.SerialNumber.ToString().Trim() == configuredSerialnumber.ToString().Trim())
                                        {
                                            // All three card fields are set together here. Because
                                            // cert is now non-null, the cert == null block further
                                            // down is skipped and the certificate is not read a
                                            // second time.
                                            readerSlot = slot;
                                            selectedReader = aReader;
                                            cert = ret;
                                            break;
                                        }
                                    }

                                    // The outer loop stops at the first reader whose card matches,
                                    // so when two cards carry the same serial, the earlier reader
                                    // in the list wins.
                                    if (readerSlot != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            telemetryClient.TrackTrace(string.Format("Find card by serialnumber exception: {0}", ex.Message));
                            // Rethrows to the outer catch, which unloads the wrapper and clears
                            // the card.
                            throw;
                        }
                        if (readerSlot == null)
                        {
                            telemetryClient.TrackTrace(string.Format("Card with serialnumber {0} not found", serialnumber));
                            throw new Exception(string.Format("Card with serialnumber {0} not found", serialnumber));
                        }
                    }

                    // Reached after either branch. The serial branch has already replaced "*" with
                    // the matching reader name, so this only resolves the index case, or fails
                    // when neither "reader" nor "serialnumber" produced a choice.
                    if (string.IsNullOrWhiteSpace(selectedReader)
                        || selectedReader == "*")
                    {
                        if (rIndex < 0)
                        {
                            throw new Exception("No selected reader");
                        }
                        else
                        {
                            // With readers {"A", "B"} and the configuration entry "1", the
                            // selected reader is "B".
                            selectedReader = readers[rIndex];
                        }
                    }
                }
                else
                {
                    // A fixed reader in the client configuration skips enumeration, and ReaderList
                    // then reports only that reader.
                    readers = new string[] { selectedReader };
                }
                // The certificate is still null here unless the serial search already read it from
                // the matching card.
                if (cert == null)
                {
                    // Resolves the slot from the reader name. A name that matches no hardware slot
                    // throws "Reader not found", which leads to the cleanup in the outer catch.
                    readerSlot = asignwrapper.InitReader(selectedReader);
                    cert = asignwrapper.GetReaderCertificate(readerSlot.Value);
                    // A null certificate ends initialization without an exception, with the card
                    // cleared, so the watchdog tries again on its next tick.
                    if (cert == null)
                    {
                        telemetryClient.TrackTrace(string.Format("reader {0} or card not present", selectedReader));
                        clearCard();
                        return;
                    }
                }

                // Prüfung: kann man das Zertifikat lesen?
                try
                {
                    // Parses the certificate only to log its serial in hexadecimal. The loop
                    // breaks after the first certificate, and a parse error is only logged.
                    X509CertificateParser certparser = new X509CertificateParser();
                    System.Collections.ICollection certs = certparser.ReadCertificates(cert);

                    foreach (X509Certificate ccert in certs)
                    {
                        telemetryClient.TrackTrace(string.Format("Using card with serialnumber 0x{0}", ccert.SerialNumber.ToString(16)));
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // nicht weiter behandeln
                    telemetryClient.TrackTrace(string.Format("Cannot read certificate. {0}", ex.Message));
                }

                // Prüfung: kann man signieren?
                try
                {
                    // Sixteen random bytes from a new GUID serve as test data, so a card that
                    // cannot sign fails initialization here rather than on the first real request.
                    byte[] tosign = Guid.NewGuid().ToByteArray();
                    // When the client configuration has no fixed reader, the wrapper writes this
                    // reader into that configuration for the duration of the call and then resets
                    // it to "*".
                    var ret = asignwrapper.Sign(Configuration, selectedReader, tosign);
                    // With verification off, any successful native call is accepted. With it on,
                    // the raw signature must verify against the certificate's public key.
                    if (verifySignature
                        && !Verify(tosign, ret))
                    {
                        throw new Exception("Signature verification failed");
                    }
                }
                catch (Exception ex)
                {
                    telemetryClient.TrackTrace(string.Format("{0}", ex.Message));
                    // Rethrows to the outer catch so that a card that cannot sign leaves the
                    // wrapper unloaded and the card cleared.
                    throw;
                }
            }
            catch (Exception ex)
            {
                telemetryClient.TrackTrace(string.Format("DoInitialize Fehler {0}", ex.Message));
                // After a failure the wrapper is unloaded and set to null, so Verify throws "Not
                // Initialized" and Sign returns null, because cert is cleared, until a later
                // DoInitialize succeeds.
                if (asignwrapper != null)
                {
                    try
                    {
                        asignwrapper.UnloadCryptoLibrary();
                    }
                    catch (Exception ex2)
                    {
                        telemetryClient.TrackTrace(string.Format("DoInitialize Fehler {0}", ex2.Message));
                    }
                    finally
                    {
                        // In finally, so the field becomes null even when unloading throws.
                        asignwrapper = null;
                    }
                }
                // Resets every card field, including zda, before the exception leaves the method.
                clearCard();
                // Rethrows, so the constructor and the watchdog, which call this method, send the
                // exception to telemetry.
                throw;
            }
            finally
            {
                // Release is called only when the wait succeeded; both handles are disposed either
                // way.
                if (locked)
                {
                    if (isRunningOnMono)
                    {
                        lockFile.Release();
                    }
                    else
                    {
                        aSemaphore.Release();
                    }
                }
                lockFile?.Dispose();
                aSemaphore?.Dispose();
            }
        }

        /// <summary>
        /// Resets every field that describes the active card, and the verifier made from its key.
        /// Sign and the watchdog treat cert == null as "no card" and reinitialize from that state.
        /// </summary>
        private void clearCard()
        {
            cert = null;
            verifier = null;
            readerSlot = null;
            zda = null;
            selectedReader = null;
        }


        /***************************************************
        * ISSCD IMPLEMENTATION BELOW
        ****************************************************/

        /// <summary>
        ///  returns the current signer certificate (without root certs)
        /// </summary>
        /// <returns>DER encoded x509v3 certificate</returns>
        public byte[] Certificate()
        {
            // Returns the cached array itself, or null when no card is initialized.
            return cert;
        }

        /// <summary>
        /// Delegate used for the Begin/End pair. BeginCertificate passes the delegate as the async
        /// state so that EndCertificate can cast it back and call EndInvoke.
        /// </summary>
        private delegate byte[] Certificate_Delegate();
        /// <summary>
        /// Starts an asynchronous call to retrieve the current signer certificate (without root certs)
        /// </summary>           
        public IAsyncResult BeginCertificate(AsyncCallback callback, object state)
        {
            Certificate_Delegate d = new Certificate_Delegate(Certificate);
            // The delegate becomes IAsyncResult.AsyncState; the state argument is not put there.
            return d.BeginInvoke(callback, d);
        }
        /// <summary>
        /// Ends an asynchronous call to retrieve the current signer certificate (without root certs)
        /// </summary>          
        public byte[] EndCertificate(IAsyncResult result)
        {
            // The cast succeeds only for a result returned by BeginCertificate. A result from
            // another Begin method throws InvalidCastException.
            Certificate_Delegate d = (Certificate_Delegate)result.AsyncState;
            return d.EndInvoke(result);
        }

        /// <summary>
        /// Tests the connection.
        /// </summary>
        /// <param name="Message">The message.</param>
        /// <returns>the passed message</returns>
        private delegate string Echo_Delegate(string message);

        /// <summary>
        /// Starta an asynchronous call to test the connection.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginEcho(string message, AsyncCallback callback, object state)
        {
            Echo_Delegate d = new Echo_Delegate(Echo);
            // As with the other Begin methods, the delegate, not the caller's state, travels in
            // AsyncState so that EndEcho can recover it.
            return d.BeginInvoke(message, callback, d);
        }
        /// <summary>
        /// Ends an asynchronous call to test the connection.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public string EndEcho(IAsyncResult result)
        {
            // Requires a result from BeginEcho, because AsyncState is cast to this delegate type.
            Echo_Delegate d = (Echo_Delegate)result.AsyncState;
            return d.EndInvoke(result);
        }

        /// <summary>
        /// returns the ZDA identification of the SCD, if available
        /// </summary>
        /// <returns>the ZDA identification</returns>
        public string ZDA()
        {
            // Returns "AT1" after a successful initialization. After any failed initialization or
            // card reset, clearCard has set it to null.
            return zda;
        }

        private delegate string ZDA_Delegate();

        /// <summary>
        /// Starts an asynchronous call to retrieve the ZDA identification of the SCD, if available
        /// </summary>
        /// <returns>an asynchronous result that can be used to retrieve </returns>              
        public IAsyncResult BeginZDA(AsyncCallback callback, object state)
        {
            // The delegate travels as AsyncState, so EndZDA can cast it back and collect the
            // result.
            ZDA_Delegate d = new ZDA_Delegate(ZDA);
            return d.BeginInvoke(callback, d);
        }
        /// <summary>
        /// Ends an asynchronous call to retrieve the ZDA identification of the SCD, if available
        /// </summary>
        /// <param name="result">the asynchronous result</param>
        /// <returns>the ZDA identification</returns>          
        public string EndZDA(IAsyncResult result)
        {
            // Requires a result from BeginZDA for the cast to succeed.
            ZDA_Delegate d = (ZDA_Delegate)result.AsyncState;
            return d.EndInvoke(result);
        }

        /// <summary>
        /// Calculates and returns the SHA-256withECDSA signature of the given data.
        /// </summary>       
        /// <param name="data">the data to be signed</param>
        /// <returns>the signature of the given data if the signing operation is sucessfull, otherwise null</returns>
        public byte[] Sign(byte[] data)
        {
            // Waits until any running initialization has finished, so a signature never overlaps
            // DoInitialize swapping the wrapper. A timeout returns null.
            if (!waitForInitReader())
            {
                return null;
            }

            // No cached certificate means no usable card, so the request returns null and leaves
            // recovery to the watchdog.
            if (cert == null)
            {
                return null;
            }

            byte[] ret = null;
            Semaphore aSemaphore = null;
            FileLock lockFile = null;
            // Same lock name as the watchdog health check uses, so signing and card re-reading on
            // one reader never run at the same time.
            String globalLock = string.Format("jalrobex.signing.reader{0}", selectedReader.Trim());
            if (isRunningOnMono)
            {
                lockFile = new FileLock(globalLock);
            }
            else
            {
                aSemaphore = new Semaphore(1, 1, string.Format("Global\\{0}", globalLock));
            }

            bool locked = false;
            try
            {
                if (isRunningOnMono)
                {
                    // On Mono a FileLock stands in for the named semaphore and uses the same
                    // timeout.
                    locked = lockFile.WaitOne(readerTimeout);
                }
                else
                {
                    try
                    {
                        locked = aSemaphore.WaitOne(readerTimeout);
                    }
                    catch (AbandonedMutexException)
                    {
                        locked = true;
                    }
                }
                if (!locked)
                {
                    throw new TimeoutException(string.Format("Reader {0} lock timed out after {1}s", selectedReader, readerTimeout / 1000));
                }

                // The wrapper throws on a nonzero native return code. The bytes it returns are the
                // raw signature in the length the library reported.
                ret = asignwrapper.Sign(Configuration, selectedReader, data);
                // Verify reads the raw signature as r followed by s and needs at least 64 bytes; a
                // shorter result throws, and the catch below handles that like any other failure.
                if (verifySignature
                    && !Verify(data, ret))
                {
                    throw new Exception("Signatureverfication failed");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a lock timeout or a failed verification, is logged,
                // clears the card and gives null instead of an exception. The next watchdog tick
                // then reinitializes.
                telemetryClient.TrackTrace(string.Format("{0}", ex.Message));

                clearCard();

                return null;
            }
            finally
            {
                // Release is called only when the wait succeeded; the handles are disposed in
                // every case.
                if (locked)
                {
                    if (isRunningOnMono)
                    {
                        lockFile.Release();
                    }
                    else
                    {
                        aSemaphore.Release();
                    }
                }
                lockFile?.Dispose();
                aSemaphore?.Dispose();
            }

            // Non-null only when the native call succeeded and, if enabled, verification passed.
            return ret;
        }

        /// <summary>
        /// Matches Sign(byte[]) for the asynchronous pair.
        /// </summary>
        private delegate byte[] Sign_Delegate(byte[] data);

        /// <summary>
        /// Starts an asynchronous call to Calculates and returns the SHA-256withECDSA signature of the given data.       
        /// </summary>       
        /// <param name="data">the data to be signed</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginSign(byte[] data, AsyncCallback callback, object state)
        {
            Sign_Delegate d = new Sign_Delegate(Sign);
            // The data is passed to Sign on a thread-pool thread, and the delegate travels in
            // AsyncState for EndSign.
            return d.BeginInvoke(data, callback, d);
        }
        /// <summary>
        /// Ends an asynchronous call to retrieve the SHA-256withECDSA signature of the given data.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public byte[] EndSign(IAsyncResult result)
        {
            // Requires a result from BeginSign for the cast to succeed. EndInvoke rethrows any
            // exception from the call.
            Sign_Delegate d = (Sign_Delegate)result.AsyncState;
            return d.EndInvoke(result);
        }
        /// <summary>
        /// Verifies the SHA-256withECDSA signature of the given data.
        /// </summary>
        /// <param name="data">the data to be verified</param>
        /// <param name="signature">the signature of the data to be verified</param>
        /// <returns></returns>
        public bool Verify(byte[] data, byte[] signature, bool IsDERFormatted = false)
        {
            // The wrapper is null before the first successful load and after a failed
            // DoInitialize. DoInitialize calls Verify only after it has created a new wrapper.
            if (asignwrapper == null)
                throw new Exception("Not Initialized");

            // The public key is taken from the cached card certificate on the first call and then
            // kept until clearCard drops it, so a card initialized later brings its own key.
            if (verifier == null)
            {
                X509CertificateParser parser = new X509CertificateParser();
                // The certificate must carry an EC public key; any other key type makes this cast
                // throw InvalidCastException.
                ECPublicKeyParameters publickey = (ECPublicKeyParameters)parser.ReadCertificate(cert).GetPublicKey();

                // The signer hashes with SHA-256 itself, so data must be the original message, not
                // a precomputed hash.
                verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
                verifier.Init(false, publickey);
            }

            byte[] derformattedsignature = null;
            if (!IsDERFormatted)
            {
                // The raw signature is read as r followed by s, 32 bytes each, and wrapped here as
                // a DER SEQUENCE of two INTEGERs in their minimal form, as BouncyCastle requires;
                // the input must hold at least 64 bytes or this throws.
                derformattedsignature = new Org.BouncyCastle.Asn1.DerSequence(
                    new Org.BouncyCastle.Asn1.DerInteger(new BigInteger(1, signature, 0, 32)),
                    new Org.BouncyCastle.Asn1.DerInteger(new BigInteger(1, signature, 32, 32))).GetDerEncoded();
            }
            else
            {
                // With IsDERFormatted true, the signature must already be a DER SEQUENCE of r and
                // s, and it is passed through unchanged.
                derformattedsignature = signature;
            }

            // Reset clears any state left in the cached verifier by an earlier call before the new
            // data is fed in.
            verifier.Reset();
            // The whole data array is hashed; a null array throws here.
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(derformattedsignature);
        }

        /// <summary>
        /// Returns its input unchanged, so a caller can use it to check that the service answers.
        /// </summary>
        public string Echo(string Message)
        {
            return Message;
        }

        /// <summary>
        /// Stops and disposes the watchdog, then unloads the native library. disposedValue makes
        /// repeated calls do nothing, and the card fields are left as they are.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // The watchdog is set to null after disposal, so a second pass through
                        // this branch skips it.
                        if (watchdog != null)
                        {
                            watchdog.Stop();
                            watchdog.Dispose();
                            watchdog = null;
                        }
                    }
                    catch (Exception e)
                    {
                        telemetryClient.TrackException(e);
                    }
                    if (asignwrapper != null)
                    {
                        // Calls C_Finalize and frees the library handle through the wrapper.
                        asignwrapper.UnloadCryptoLibrary();
                    }
                }

                disposedValue = true;
            }
        }

        private bool disposedValue;
        public void Dispose()
        {
            // Runs the managed cleanup path with disposing set to true.
            Dispose(true);
        }

        /// <summary>
        /// Wrapper class of the a.sign client
        /// </summary>
        internal class RKWrapper
        {
            /// <summary>
            /// True after C_Initialize and C_GetInfo have both succeeded. Each native operation
            /// calls LoadCryptoLibrary again while it is false, and unloading resets it.
            /// </summary>
            bool isInitialized = false;
            /// <summary>
            /// Only the Sign dispatcher branches on the process bitness; every other dispatcher
            /// uses InternalWrapper.UnmanagedLongSize.
            /// </summary>
            bool is32Bit = IntPtr.Size == 4;

            /// <summary>
            /// The error message from the last error
            /// </summary>
            public string LastError { get; private set; }

            /// <summary>
            /// Library handle and bound entry points. setReader replaces it, and every unload
            /// variant sets it to null.
            /// </summary>
            private InternalWrapper.LibraryData libData;

            /// <summary>
            /// Initializes a new instace
            /// </summary>
            public RKWrapper()
            {
                // Loads the native library and binds its exports, then calls C_Initialize. The
                // load return code is not inspected here; on failure isInitialized stays false, so
                // later calls try again.
                libData = InternalWrapper.InitializeLibrary();
                LoadCryptoLibrary();
            }
            ~RKWrapper()
            {
            }

            #region public methods

            /// <summary>
            /// The digits in the variant names are the unmanaged long size (4 or 8) and the packing
            /// (0 for default layout on Unix and macOS, 1 for Pack = 1 elsewhere). So Windows uses
            /// the 41 variants, 64-bit Linux the 80 variants and 32-bit Linux the 40 variants.
            /// </summary>
            public string[] GetReaders()
            {
                if (InternalWrapper.UnmanagedLongSize == 4)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return getReaders40();
                    }
                    else
                    {
                        return getReaders41();
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return getReaders80();
                    }
                    else
                    {
                        return getReaders81();
                    }
                }
            }

            /// <summary>
            /// Uses the two-call slot-list pattern: the first call with a null array gets the
            /// count, and the second fills an array of that size. Only slots flagged as hardware
            /// slots are returned, as UTF-8 names trimmed of the padding in the 64-byte description
            /// field.
            /// </summary>
            private string[] getReaders40()
            {
                List<string> readers = new List<string>();
                ulong ret = 0;
                // A failed library load leaves ret nonzero, so the method returns an empty array
                // instead of throwing.
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    try
                    {
                        uint count = 0;
                        // tokenPresent is false, so slots are listed whether or not a card is
                        // inserted; readers without cards appear too.
                        ret = libData.C_GetSlotList40(false, null, ref count);
                        if (ret != 0)
                            throw new Exception("Failed to read the slot list");
                        uint[] slots = new uint[count];
                        ret = libData.C_GetSlotList40(false, slots, ref count);
                        for (int i = 0; i < slots.Length; i++)
                        {
                            InternalWrapper.CK_SLOT_INFO40 info = new InternalWrapper.CK_SLOT_INFO40();
                            ret = libData.C_GetSlotInfo40(slots[i], ref info);
                            // A slot whose info cannot be read, or that is not a hardware slot, is
                            // left out of the list.
                            if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) != 0)
                            {
                                readers.Add(Encoding.UTF8.GetString(info.SlotDescription).Trim());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are swallowed. The caller gets the names collected so far,
                        // and LastError holds the message.
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                }
                return readers.ToArray();
            }
            /// <summary>
            /// Same steps as getReaders40, using the Pack = 1 structures for 4-byte longs.
            /// </summary>
            private string[] getReaders41()
            {
                List<string> readers = new List<string>();
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    try
                    {
                        uint count = 0;
                        ret = libData.C_GetSlotList41(false, null, ref count);
                        if (ret != 0)
                            throw new Exception("Failed to read the slot list");
                        // Sized from the count returned by the first call.
                        uint[] slots = new uint[count];
                        ret = libData.C_GetSlotList41(false, slots, ref count);
                        for (int i = 0; i < slots.Length; i++)
                        {
                            InternalWrapper.CK_SLOT_INFO41 info = new InternalWrapper.CK_SLOT_INFO41();
                            ret = libData.C_GetSlotInfo41(slots[i], ref info);
                            if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) != 0)
                            {
                                readers.Add(Encoding.UTF8.GetString(info.SlotDescription).Trim());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                }
                return readers.ToArray();
            }
            /// <summary>
            /// Same steps as getReaders40, using 64-bit slot IDs and counts for 8-byte unmanaged
            /// longs with default packing.
            /// </summary>
            private string[] getReaders80()
            {
                List<string> readers = new List<string>();
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    try
                    {
                        ulong count = 0;
                        ret = libData.C_GetSlotList80(false, null, ref count);
                        if (ret != 0)
                            throw new Exception("Failed to read the slot list");
                        ulong[] slots = new ulong[count];
                        ret = libData.C_GetSlotList80(false, slots, ref count);
                        for (int i = 0; i < slots.Length; i++)
                        {
                            InternalWrapper.CK_SLOT_INFO80 info = new InternalWrapper.CK_SLOT_INFO80();
                            ret = libData.C_GetSlotInfo80(slots[i], ref info);
                            // Testing for equality with the flag gives the same result as testing
                            // for nonzero, because the mask has a single bit.
                            if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) == InternalWrapper.CKF_HW_SLOT)
                            {
                                readers.Add(Encoding.UTF8.GetString(info.SlotDescription).Trim());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                }
                return readers.ToArray();
            }
            /// <summary>
            /// Same steps as getReaders80, using the Pack = 1 structures.
            /// </summary>
            private string[] getReaders81()
            {
                List<string> readers = new List<string>();
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    try
                    {
                        ulong count = 0;
                        ret = libData.C_GetSlotList81(false, null, ref count);
                        if (ret != 0)
                            throw new Exception("Failed to read the slot list");
                        ulong[] slots = new ulong[count];
                        ret = libData.C_GetSlotList81(false, slots, ref count);
                        for (int i = 0; i < slots.Length; i++)
                        {
                            InternalWrapper.CK_SLOT_INFO81 info = new InternalWrapper.CK_SLOT_INFO81();
                            ret = libData.C_GetSlotInfo81(slots[i], ref info);
                            if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) == InternalWrapper.CKF_HW_SLOT)
                            {
                                readers.Add(Encoding.UTF8.GetString(info.SlotDescription).Trim());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                }
                return readers.ToArray();
            }

            /// <summary>
            /// Returns the slot ID of the hardware slot whose trimmed description equals the
            /// trimmed reader name, and throws when none matches. The variant is chosen the same
            /// way as in GetReaders.
            /// </summary>
            public ulong InitReader(string reader)
            {
                if (InternalWrapper.UnmanagedLongSize == 4)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return initReader40(reader);
                    }
                    else
                    {
                        return initReader41(reader);
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return initReader80(reader);
                    }
                    else
                    {
                        return initReader81(reader);
                    }
                }
            }

            /// <summary>
            /// Unlike getReaders40, this variant throws when the library cannot be initialized. It
            /// returns the first matching slot, so a name that appears twice always maps to the
            /// lower slot position.
            /// </summary>
            private ulong initReader40(string reader)
            {
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret != 0)
                    throw new Exception("Initialization failed");

                uint count = 0;
                ret = libData.C_GetSlotList40(false, null, ref count);
                if (ret != 0)
                    throw new Exception("Failed to read the slot list");
                uint[] slots = new uint[count];
                ret = libData.C_GetSlotList40(false, slots, ref count);

                for (int i = 0; i < slots.Length; i++)
                {
                    InternalWrapper.CK_SLOT_INFO40 info = new InternalWrapper.CK_SLOT_INFO40();
                    ret = libData.C_GetSlotInfo40(slots[i], ref info);

                    // The comparison is exact and case-sensitive after trimming: "Reader A "
                    // matches "Reader A", but "reader a" does not.
                    if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) != 0
                        && Encoding.UTF8.GetString(info.SlotDescription).Trim() == reader.Trim())
                    {
                        // The 32-bit slot ID is widened to ulong; the 4-byte variants cast it back
                        // when they open a session.
                        return slots[i];
                    }
                }

                // Thrown when no hardware slot carries the requested name, for example after a
                // reader has been unplugged.
                throw new Exception("Reader not found");
            }
            /// <summary>
            /// Same steps as initReader40, using the Pack = 1 slot info structure.
            /// </summary>
            private ulong initReader41(string reader)
            {
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret != 0)
                    throw new Exception("Initialization failed");

                uint count = 0;
                ret = libData.C_GetSlotList41(false, null, ref count);
                if (ret != 0)
                    throw new Exception("Failed to read the slot list");
                uint[] slots = new uint[count];
                ret = libData.C_GetSlotList41(false, slots, ref count);

                for (int i = 0; i < slots.Length; i++)
                {
                    InternalWrapper.CK_SLOT_INFO41 info = new InternalWrapper.CK_SLOT_INFO41();
                    ret = libData.C_GetSlotInfo41(slots[i], ref info);

                    if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) != 0
                        && Encoding.UTF8.GetString(info.SlotDescription).Trim() == reader.Trim())
                    {
                        return slots[i];
                    }
                }

                throw new Exception("Reader not found");
            }
            /// <summary>
            /// Same steps as initReader40, using 64-bit slot IDs with default packing.
            /// </summary>
            private ulong initReader80(string reader)
            {
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret != 0)
                    throw new Exception("Initialization failed");

                ulong count = 0;
                ret = libData.C_GetSlotList80(false, null, ref count);
                if (ret != 0)
                    throw new Exception("Failed to read the slot list");
                ulong[] slots = new ulong[count];
                ret = libData.C_GetSlotList80(false, slots, ref count);

                for (int i = 0; i < slots.Length; i++)
                {
                    InternalWrapper.CK_SLOT_INFO80 info = new InternalWrapper.CK_SLOT_INFO80();
                    ret = libData.C_GetSlotInfo80(slots[i], ref info);

                    if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) == InternalWrapper.CKF_HW_SLOT
                        && Encoding.UTF8.GetString(info.SlotDescription).Trim() == reader.Trim())
                    {
                        return slots[i];
                    }
                }

                throw new Exception("Reader not found");
            }
            /// <summary>
            /// Same steps as initReader80, using the Pack = 1 structures.
            /// </summary>
            private ulong initReader81(string reader)
            {
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret != 0)
                    throw new Exception("Initialization failed");

                ulong count = 0;
                ret = libData.C_GetSlotList81(false, null, ref count);
                if (ret != 0)
                    throw new Exception("Failed to read the slot list");
                ulong[] slots = new ulong[count];
                ret = libData.C_GetSlotList81(false, slots, ref count);

                for (int i = 0; i < slots.Length; i++)
                {
                    InternalWrapper.CK_SLOT_INFO81 info = new InternalWrapper.CK_SLOT_INFO81();
                    ret = libData.C_GetSlotInfo81(slots[i], ref info);

                    if (ret == 0 && (info.Flags & InternalWrapper.CKF_HW_SLOT) == InternalWrapper.CKF_HW_SLOT
                        && Encoding.UTF8.GetString(info.SlotDescription).Trim() == reader.Trim())
                    {
                        return slots[i];
                    }
                }

                throw new Exception("Reader not found");
            }

            /// <summary>
            /// Returns the value of the object labelled "C.CH.SIG" on the card in the given slot,
            /// and throws when no such object exists. The variant is chosen as in GetReaders.
            /// </summary>
            public byte[] GetReaderCertificate(ulong readerSlot)
            {
                if (InternalWrapper.UnmanagedLongSize == 4)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return getReaderCertificate40(readerSlot);
                    }
                    else
                    {
                        return getReaderCertificate41(readerSlot);
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return getReaderCertificate80(readerSlot);
                    }
                    else
                    {
                        return getReaderCertificate81(readerSlot);
                    }
                }
            }
            
            /// <summary>
            /// Opens a serial session on the slot and runs a find with an empty template, which
            /// matches every object. It takes at most 10 handles, reads each object's label into a
            /// 2048-byte buffer, and returns the value of the first object whose label is
            /// "C.CH.SIG". The session is closed in finally.
            /// </summary>
            private byte[] getReaderCertificate40(ulong readerSlot)
            {
                uint ret = 0;
                uint session = 0;
                try
                {
                    // The slot ID is cast back to 32 bits for this variant. The application and
                    // notify pointers are zero, so no callback is registered.
                    ret = libData.C_OpenSession40((uint)readerSlot, InternalWrapper.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);
                    if (ret != 0)
                        throw new Exception("Failed to open the session");

                    // Ten zeroed entries. A count of 0 is passed to C_FindObjectsInit, so none of
                    // them act as a filter, and only entry 0 is reused below for attribute reads.
                    InternalWrapper.CK_ATTRIBUTE40[] template = new InternalWrapper.CK_ATTRIBUTE40[10];

                    ret = libData.C_FindObjectsInit40(session, template, 0);
                    if (ret != 0)
                        throw new Exception("Failed to initialize the find procedure");

                    uint[] objects = new uint[10];
                    uint objectCount = 0;
                    // At most 10 handles are collected. If the label is held by an object beyond
                    // the first 10, this method reports "Certificate not found".
                    ret = libData.C_FindObjects40(session, objects, 10, ref objectCount);
                    if (ret != 0)
                        throw new Exception("Failed to find objects");

                    // The find operation is closed before attributes are read, as the session
                    // allows only one find at a time.
                    ret = libData.C_FindObjectsFinal40(session);
                    if (ret != 0)
                        throw new Exception("Failed to finalize the find procedure");

                    for (uint i = 0; i < objectCount; i++)
                    {
                        template[0].type = InternalWrapper.CKA_LABEL;
                        // 2048 bytes are reserved. After the call, valueLen holds the label's
                        // actual length, which sizes the copy; a label of 8 bytes gives valueLen
                        // 8.
                        template[0].value = Marshal.AllocHGlobal(2048);
                        template[0].valueLen = 2048;
                        // The library writes the label length back into template[0].valueLen,
                        // which is why the array is marshalled in and out.
                        ret = libData.C_GetAttributeValue40(session, objects[i], template, 1);
                        byte[] label = new byte[template[0].valueLen];
                        Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                        // The buffer is freed right after the copy, because the next read
                        // allocates a new one.
                        Marshal.FreeHGlobal(template[0].value);

                        // Exact byte-for-byte match after UTF-8 decoding, so a label with trailing
                        // padding does not match.
                        if (Encoding.UTF8.GetString(label) == "C.CH.SIG")
                        {
                            template[0].type = InternalWrapper.CKA_VALUE;
                            template[0].value = Marshal.AllocHGlobal(2048);
                            template[0].valueLen = 2048;
                            // Same entry and buffer size, now asking for the object's value. A
                            // value larger than 2048 bytes is not returned by this read, and a
                            // nonzero result throws.
                            ret = libData.C_GetAttributeValue40(session, objects[i], template, 1);
                            if (ret != 0)
                                throw new Exception("Failed to get the attributes");
                            label = new byte[template[0].valueLen];
                            Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                            Marshal.FreeHGlobal(template[0].value);
                            // The variable named label now holds the certificate bytes that
                            // DoInitialize and the watchdog parse.
                            return label;
                        }
                    }
                }
                finally
                {
                    // session stays 0 when opening failed, so no close is attempted. A failed
                    // close throws only when ret is 0.
                    if (session != 0)
                    {
                        ulong ret2 = libData.C_CloseSession40(session);
                        if (ret == 0 && ret2 != 0)
                            throw new Exception("Failed to close the session");
                    }
                }

                // Reached when no object carries the label. The serial search in DoInitialize
                // catches this and moves on to the next reader.
                throw new Exception("Certificate not found");
            }
            /// <summary>
            /// Same steps as getReaderCertificate40, using the Pack = 1 attribute structures.
            /// </summary>
            private byte[] getReaderCertificate41(ulong readerSlot)
            {
                uint ret = 0;
                uint session = 0;
                try
                {
                    ret = libData.C_OpenSession41((uint)readerSlot, InternalWrapper.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);
                    if (ret != 0)
                        throw new Exception("Failed to open the session");

                    InternalWrapper.CK_ATTRIBUTE41[] template = new InternalWrapper.CK_ATTRIBUTE41[10];

                    ret = libData.C_FindObjectsInit41(session, template, 0);
                    if (ret != 0)
                        throw new Exception("Failed to initialize the find procedure");

                    uint[] objects = new uint[10];
                    uint objectCount = 0;
                    ret = libData.C_FindObjects41(session, objects, 10, ref objectCount);
                    if (ret != 0)
                        throw new Exception("Failed to find objects");

                    ret = libData.C_FindObjectsFinal41(session);
                    if (ret != 0)
                        throw new Exception("Failed to finalize the find procedure");

                    for (uint i = 0; i < objectCount; i++)
                    {
                        template[0].type = InternalWrapper.CKA_LABEL;
                        template[0].value = Marshal.AllocHGlobal(2048);
                        template[0].valueLen = 2048;
                        ret = libData.C_GetAttributeValue41(session, objects[i], template, 1);
                        byte[] label = new byte[template[0].valueLen];
                        Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                        Marshal.FreeHGlobal(template[0].value);

                        if (Encoding.UTF8.GetString(label) == "C.CH.SIG")
                        {
                            template[0].type = InternalWrapper.CKA_VALUE;
                            template[0].value = Marshal.AllocHGlobal(2048);
                            template[0].valueLen = 2048;
                            ret = libData.C_GetAttributeValue41(session, objects[i], template, 1);
                            if (ret != 0)
                                throw new Exception("Failed to get the attributes");
                            label = new byte[template[0].valueLen];
                            Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                            Marshal.FreeHGlobal(template[0].value);
                            return label;
                        }
                    }
                }
                finally
                {
                    if (session != 0)
                    {
                        ulong ret2 = libData.C_CloseSession41(session);
                        if (ret == 0 && ret2 != 0)
                            throw new Exception("Failed to close the session");
                    }
                }

                throw new Exception("Certificate not found");
            }
            /// <summary>
            /// Same steps as getReaderCertificate40, using 64-bit handles, counts and attribute
            /// fields with default packing. The slot ID is passed without narrowing.
            /// </summary>
            private byte[] getReaderCertificate80(ulong readerSlot)
            {
                ulong ret = 0;
                ulong session = 0;
                try
                {
                    ret = libData.C_OpenSession80(readerSlot, InternalWrapper.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);
                    if (ret != 0)
                        throw new Exception("Failed to open the session");

                    InternalWrapper.CK_ATTRIBUTE80[] template = new InternalWrapper.CK_ATTRIBUTE80[10];

                    ret = libData.C_FindObjectsInit80(session, template, 0);
                    if (ret != 0)
                        throw new Exception("Failed to initialize the find procedure");

                    ulong[] objects = new ulong[10];
                    ulong objectCount = 0;
                    ret = libData.C_FindObjects80(session, objects, 10, ref objectCount);
                    if (ret != 0)
                        throw new Exception("Failed to find objects");

                    ret = libData.C_FindObjectsFinal80(session);
                    if (ret != 0)
                        throw new Exception("Failed to finalize the find procedure");

                    // The loop counter is ulong to match objectCount in this variant.
                    for (ulong i = 0; i < objectCount; i++)
                    {
                        template[0].type = InternalWrapper.CKA_LABEL;
                        template[0].value = Marshal.AllocHGlobal(2048);
                        template[0].valueLen = 2048;
                        ret = libData.C_GetAttributeValue80(session, objects[i], template, 1);
                        byte[] label = new byte[template[0].valueLen];
                        Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                        Marshal.FreeHGlobal(template[0].value);

                        if (Encoding.UTF8.GetString(label) == "C.CH.SIG")
                        {
                            template[0].type = InternalWrapper.CKA_VALUE;
                            template[0].value = Marshal.AllocHGlobal(2048);
                            template[0].valueLen = 2048;
                            ret = libData.C_GetAttributeValue80(session, objects[i], template, 1);
                            if (ret != 0)
                                throw new Exception("Failed to get the attributes");
                            label = new byte[template[0].valueLen];
                            Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                            Marshal.FreeHGlobal(template[0].value);
                            return label;
                        }
                    }
                }
                finally
                {
                    if (session != 0)
                    {
                        ulong ret2 = libData.C_CloseSession80(session);
                        if (ret == 0 && ret2 != 0)
                            throw new Exception("Failed to close the session");
                    }
                }

                throw new Exception("Certificate not found");
            }
            /// <summary>
            /// Same steps as getReaderCertificate80, using the Pack = 1 attribute structures.
            /// </summary>
            private byte[] getReaderCertificate81(ulong readerSlot)
            {
                ulong ret = 0;
                ulong session = 0;
                try
                {
                    ret = libData.C_OpenSession81(readerSlot, InternalWrapper.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);
                    if (ret != 0)
                        throw new Exception("Failed to open the session");

                    InternalWrapper.CK_ATTRIBUTE81[] template = new InternalWrapper.CK_ATTRIBUTE81[10];

                    ret = libData.C_FindObjectsInit81(session, template, 0);
                    if (ret != 0)
                        throw new Exception("Failed to initialize the find procedure");

                    ulong[] objects = new ulong[10];
                    ulong objectCount = 0;
                    ret = libData.C_FindObjects81(session, objects, 10, ref objectCount);
                    if (ret != 0)
                        throw new Exception("Failed to find objects");

                    ret = libData.C_FindObjectsFinal81(session);
                    if (ret != 0)
                        throw new Exception("Failed to finalize the find procedure");

                    for (uint i = 0; i < objectCount; i++)
                    {
                        template[0].type = InternalWrapper.CKA_LABEL;
                        template[0].value = Marshal.AllocHGlobal(2048);
                        template[0].valueLen = 2048;
                        ret = libData.C_GetAttributeValue81(session, objects[i], template, 1);
                        byte[] label = new byte[template[0].valueLen];
                        Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                        Marshal.FreeHGlobal(template[0].value);

                        if (Encoding.UTF8.GetString(label) == "C.CH.SIG")
                        {
                            template[0].type = InternalWrapper.CKA_VALUE;
                            template[0].value = Marshal.AllocHGlobal(2048);
                            template[0].valueLen = 2048;
                            ret = libData.C_GetAttributeValue81(session, objects[i], template, 1);
                            if (ret != 0)
                                throw new Exception("Failed to get the attributes");
                            label = new byte[template[0].valueLen];
                            Marshal.Copy(template[0].value, label, 0, (int)template[0].valueLen);
                            Marshal.FreeHGlobal(template[0].value);
                            return label;
                        }
                    }
                }
                finally
                {
                    if (session != 0)
                    {
                        ulong ret2 = libData.C_CloseSession81(session);
                        if (ret == 0 && ret2 != 0)
                            throw new Exception("Failed to close the session");
                    }
                }

                throw new Exception("Certificate not found");
            }

            /// <summary>
            /// Resolves the slot from the name with InitReader and then reads the certificate, so
            /// an unknown name throws "Reader not found".
            /// </summary>
            public byte[] GetReaderCertificate(string reader)
            {
                return GetReaderCertificate(InitReader(reader));
            }

            /// <summary>
            /// Finds the key case-insensitively by lowercasing both sides and returns the value
            /// lowercased. The default is returned when the dictionary is null or has no such key.
            /// For example, key "AsignClientVersion" with value "1.4" satisfies
            /// "asignclientversion" and returns "1.4".
            /// </summary>
            private string getConfigurationValue(Dictionary<string, Object> configuration, string valueName, string defaultValue = null)
            {
                if (configuration != null)
                {
                    string key = configuration.Keys.Where(rows => rows.ToLower() == valueName.ToLower()).FirstOrDefault();
                    if (!String.IsNullOrWhiteSpace(key))
                    {
                        return configuration[key].ToString().ToLower();
                    }
                    else
                    {
                        return defaultValue;
                    }
                }
                else
                {
                    return defaultValue;
                }
            }
            
            /// <summary>
            /// Set the reader in the registry
            /// </summary>
            /// <param name="reader">the reader</param>
            protected void setReader(Dictionary<string, Object> configuration, string reader)
            {
                // Unix and macOS keep the client configuration in a file; every other platform
                // uses the registry.
                if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    string configFile = "/etc/atrust/asignclient/config";
                    if (File.Exists(configFile))
                    {
                        // Runs "sudo chown" to give the current user ownership of the existing
                        // file so it can be overwritten. The call waits for the process to exit
                        // and then reads its output.
                        Process chown = new Process()
                        {
                            StartInfo =
                            {
                                FileName = "sudo",
                                Arguments = string.Format("chown {0} -f {1}", Environment.UserName, configFile),
                                UseShellExecute = false,
                                RedirectStandardOutput = true
                            }
                        };
                        chown.Start();
                        chown.WaitForExit();
                        chown.StandardOutput.ReadToEnd();
                    }

                    // The version written into the file comes from the "asignclientversion"
                    // configuration entry, lowercased, or the built-in default when that entry is
                    // absent.
                    string asignClientVersion = getConfigurationValue(configuration, "asignclientversion", "1.3.2.18");

                    // The file is replaced as a whole: every setting except the version and the
                    // reader name is a fixed value from this template, whatever the file held
                    // before.
                    string configFileData = @"<?xml version=""1.0"" encoding=""utf-8""?>" + Environment.NewLine +
                        "<asignclient>" + Environment.NewLine +
                        "  <a_sign_Client>" + Environment.NewLine +
                        string.Format("    <Version>{0}</Version>", asignClientVersion) + Environment.NewLine +
                        "    <Trace>" + Environment.NewLine +
                        "      <LogLevel>128</LogLevel>" + Environment.NewLine +
                        "      <Filename>/var/log/atrust/asignclient</Filename>" + Environment.NewLine +
                        "      <LogMode>2</LogMode>" + Environment.NewLine +
                        "    </Trace>" + Environment.NewLine +
                        "    <CleanCertsOnRefresh>false</CleanCertsOnRefresh>" + Environment.NewLine +
                        "    <MakeDialogsStayOnTop>NO</MakeDialogsStayOnTop>" + Environment.NewLine +
                        "    <Language>89</Language>" + Environment.NewLine +
                        "    <Reader0>" + Environment.NewLine +
                        "      <IsSecure>Yes</IsSecure>" + Environment.NewLine +
                        "      <Reader>PCSC Reader</Reader>" + Environment.NewLine +
                        string.Format("      <ReaderName>{0}</ReaderName>", reader) + Environment.NewLine +
                        "      <UseGUI>No</UseGUI>" + Environment.NewLine +
                        "      <UseBeep>Yes</UseBeep>" + Environment.NewLine +
                        "      <UserMessage/>" + Environment.NewLine +
                        "    </Reader0>" + Environment.NewLine +
                        "  </a_sign_Client>" + Environment.NewLine +
                        "</asignclient>";

                    // Creates the file or overwrites its entire content.
                    File.WriteAllText(configFile, configFileData);
                }
                else
                {
                    // Registry.SetValue creates the key if it is missing, and it needs write
                    // access to HKEY_LOCAL_MACHINE; without that access it throws, and the
                    // exception reaches Sign's catch.
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", reader);
                    // On 64-bit Windows the 32-bit registry view is written as well, so both
                    // 32-bit and 64-bit builds of the client see the same reader.
                    if (Environment.Is64BitOperatingSystem)
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", reader);
                }
                // The order matters: unloading sets libData to null, so a fresh library must be
                // loaded and bound before LoadCryptoLibrary calls C_Initialize again.
                UnloadCryptoLibrary();
                libData = InternalWrapper.InitializeLibrary();
                LoadCryptoLibrary();
            }
            /// <summary>
            /// Get the currently selected reader from the registry
            /// </summary>
            /// <returns>the selected reader</returns>
            internal string getReader()
            {
                try
                {
                    if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                    {
                        string configFile = "/etc/atrust/asignclient/config";
                        if (File.Exists(configFile))
                        {
                            try
                            {
                                // Takes the first element named ReaderName anywhere in the
                                // document, compared by local name, so namespaces do not matter.
                                string readerName = XDocument.Load(configFile).DescendantNodes()
                                    .Where(rows => rows.GetType() == typeof(XElement) && ((XElement)rows).Name.LocalName == "ReaderName")
                                    .Select(rows => ((XElement)rows).Value)
                                    .FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(readerName))
                                {
                                    return readerName.Trim();
                                }
                                return "*";
                            }
                            catch
                            {
                                return "*";
                            }
                        }
                        else
                        {
                            return "*";
                        }
                    }
                    else
                    {
                        // Registry.GetValue returns "*" when the value is missing but null when
                        // the key itself is missing; callers treat both like "*" through
                        // IsNullOrWhiteSpace.
                        return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\A-Trust GmbH\a.sign Client\Reader0", "ReaderName", "*");
                    }
                }
                catch (Exception ex)
                {
                    telemetryClient.TrackTrace(string.Format("{0}", ex.Message));
                    return "*";
                }
            }           

            /// <summary>
            /// Signs with the given reader. When the client configuration has no fixed reader, the
            /// reader is written there first and "*" is written back in finally, and each of these
            /// writes reloads the native library. Any nonzero native code becomes an exception.
            /// </summary>
            public byte[] Sign(Dictionary<string, Object> configuration, string reader, byte[] data)
            {
                // Read before signing so that the finally block restores "*" only when there was
                // no fixed reader at the start.
                String selectedReader = getReader();
                try
                {
                    if (string.IsNullOrWhiteSpace(selectedReader)
                        || selectedReader == "*")
                    {
                        // Without a fixed reader the native library would not know which reader to
                        // use, so the reader chosen by DoInitialize is written in for this call.
                        setReader(configuration, reader);
                    }

                    // The out argument below replaces this array with the signature bytes, or with
                    // null on failure.
                    byte[] signature = new byte[2048];
                    // A nonzero code is thrown, so the callers handle it as a card error.
                    ulong ret = Sign(data, out signature);
                    if (ret != 0)
                    {
                        throw new Exception(string.Format("Sign Error Code: {0} Sign Error Message: {1}", ret, LastError));
                    }
                    return signature;
                }
                catch (Exception ex)
                {
                    telemetryClient.TrackException(ex);
                    throw;
                }
                finally 
                {
                    // Because the test uses the value read at the start, a reader that was fixed
                    // in the client configuration is never overwritten with "*".
                    if (string.IsNullOrWhiteSpace(selectedReader)
                        || selectedReader == "*")
                    {
                        setReader(configuration, "*");
                    }
                }
            }

            /// <summary>
            /// Chooses the variant by process bitness and struct packing; every variant returns 0
            /// on success and a nonzero code on failure.
            /// </summary>
            public ulong Sign(byte[] dataToSign, out byte[] signature)
            {
                if (is32Bit)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return sign40(dataToSign, out signature);
                    }
                    else
                    {
                        return sign41(dataToSign, out signature);
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return sign80(dataToSign, out signature);
                    }
                    else
                    {
                        return sign81(dataToSign, out signature);
                    }
                }
            }

            /// <summary>
            /// Copies the data to unmanaged memory, calls C_RKSign with a 256-byte output buffer
            /// whose length is passed in and out, and on success copies exactly the returned number
            /// of bytes. It returns the native code, or 6 when allocation or copying fails.
            /// </summary>
            private ulong sign40(byte[] dataToSign, out byte[] signature)
            {
                signature = null;
                ulong ret = 0;
                // Loads the library first if needed; a failed load returns that code, and the
                // signature stays null.
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    IntPtr sigbuff = IntPtr.Zero;
                    IntPtr tbsbuff = IntPtr.Zero;
                    try
                    {
                        uint tbsBufferLen = (uint)dataToSign.Length;
                        // The buffer capacity passed in; the library replaces it with the
                        // signature's actual length.
                        uint sigBufferLen = 256;

                        sigbuff = Marshal.AllocHGlobal(256);
                        tbsbuff = Marshal.AllocHGlobal(dataToSign.Length);

                        if (sigbuff == IntPtr.Zero || tbsbuff == IntPtr.Zero)
                        {
                            LastError = "Sign: memory allocation failed";
                            ret = 6;
                        }
                        else
                        {
                            Marshal.Copy(dataToSign, 0, tbsbuff, dataToSign.Length);
                            // The int result is converted to ulong, so a negative native code such
                            // as -1 becomes 18446744073709551615, which is still nonzero and
                            // therefore reported as a failure.
                            ret = (ulong)libData.C_RKSign40(tbsbuff, tbsBufferLen, sigbuff, ref sigBufferLen);
                            if (ret == 0)
                            {
                                signature = new byte[sigBufferLen];
                                // Only sigBufferLen bytes are copied, for example 64 for a
                                // signature of two 32-byte values.
                                Marshal.Copy(sigbuff, signature, 0, (int)sigBufferLen);
                            }
                            else
                            {
                                LastError = "Sign: call to C_RKSign failed";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception during allocation, copying or the native call gives code
                        // 6, with its message kept in LastError.
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                    finally
                    {
                        // FreeHGlobal does nothing for IntPtr.Zero, so a buffer that was never
                        // allocated can pass through here.
                        Marshal.FreeHGlobal(sigbuff);
                        Marshal.FreeHGlobal(tbsbuff);
                    }
                }
                return ret;
            }
            /// <summary>
            /// Same steps as sign40, calling the Pack = 1 entry point with 32-bit lengths.
            /// </summary>
            private ulong sign41(byte[] dataToSign, out byte[] signature)
            {
                signature = null;
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    IntPtr sigbuff = IntPtr.Zero;
                    IntPtr tbsbuff = IntPtr.Zero;
                    try
                    {
                        uint tbsBufferLen = (uint)dataToSign.Length;
                        uint sigBufferLen = 256;

                        sigbuff = Marshal.AllocHGlobal(256);
                        tbsbuff = Marshal.AllocHGlobal(dataToSign.Length);

                        if (sigbuff == IntPtr.Zero || tbsbuff == IntPtr.Zero)
                        {
                            LastError = "Sign: memory allocation failed";
                            ret = 6;
                        }
                        else
                        {
                            Marshal.Copy(dataToSign, 0, tbsbuff, dataToSign.Length);
                            ret = (ulong)libData.C_RKSign41(tbsbuff, tbsBufferLen, sigbuff, ref sigBufferLen);
                            if (ret == 0)
                            {
                                signature = new byte[sigBufferLen];
                                Marshal.Copy(sigbuff, signature, 0, (int)sigBufferLen);
                            }
                            else
                            {
                                LastError = "Sign: call to C_RKSign failed";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(sigbuff);
                        Marshal.FreeHGlobal(tbsbuff);
                    }
                }
                return ret;
            }
            /// <summary>
            /// Same steps as sign40, with 64-bit length arguments for 8-byte unmanaged longs.
            /// </summary>
            private ulong sign80(byte[] dataToSign, out byte[] signature)
            {
                signature = null;
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    IntPtr sigbuff = IntPtr.Zero;
                    IntPtr tbsbuff = IntPtr.Zero;
                    try
                    {
                        ulong tbsBufferLen = (ulong)dataToSign.Length;
                        ulong sigBufferLen = 256;

                        sigbuff = Marshal.AllocHGlobal(256);
                        tbsbuff = Marshal.AllocHGlobal(dataToSign.Length);

                        if (sigbuff == IntPtr.Zero || tbsbuff == IntPtr.Zero)
                        {
                            LastError = "Sign: memory allocation failed";
                            ret = 6;
                        }
                        else
                        {
                            Marshal.Copy(dataToSign, 0, tbsbuff, dataToSign.Length);
                            ret = (ulong)libData.C_RKSign80(tbsbuff, tbsBufferLen, sigbuff, ref sigBufferLen);
                            if (ret == 0)
                            {
                                signature = new byte[sigBufferLen];
                                Marshal.Copy(sigbuff, signature, 0, (int)sigBufferLen);
                            }
                            else
                            {
                                LastError = "Sign: call to C_RKSign failed";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(sigbuff);
                        Marshal.FreeHGlobal(tbsbuff);
                    }
                }
                return ret;
            }
            /// <summary>
            /// Same steps as sign80, calling the Pack = 1 entry point.
            /// </summary>
            private ulong sign81(byte[] dataToSign, out byte[] signature)
            {
                signature = null;
                ulong ret = 0;
                if (!isInitialized)
                    ret = LoadCryptoLibrary();
                if (ret == 0)
                {
                    IntPtr sigbuff = IntPtr.Zero;
                    IntPtr tbsbuff = IntPtr.Zero;
                    try
                    {
                        ulong tbsBufferLen = (ulong)dataToSign.Length;
                        ulong sigBufferLen = 256;

                        sigbuff = Marshal.AllocHGlobal(256);
                        tbsbuff = Marshal.AllocHGlobal(dataToSign.Length);

                        if (sigbuff == IntPtr.Zero || tbsbuff == IntPtr.Zero)
                        {
                            LastError = "Sign: memory allocation failed";
                            ret = 6;
                        }
                        else
                        {
                            Marshal.Copy(dataToSign, 0, tbsbuff, dataToSign.Length);
                            ret = (ulong)libData.C_RKSign81(tbsbuff, tbsBufferLen, sigbuff, ref sigBufferLen);
                            if (ret == 0)
                            {
                                signature = new byte[sigBufferLen];
                                Marshal.Copy(sigbuff, signature, 0, (int)sigBufferLen);
                            }
                            else
                            {
                                LastError = "Sign: call to C_RKSign failed";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ret = 6;
                        LastError = "Sign Exception : " + e.Message;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(sigbuff);
                        Marshal.FreeHGlobal(tbsbuff);
                    }
                }
                return ret;
            }

            /// <summary>
            /// Returns 0 when the library is initialized and marked ready, or the native code
            /// otherwise; the variant is chosen as in GetReaders.
            /// </summary>
            public ulong LoadCryptoLibrary()
            {
                if (InternalWrapper.UnmanagedLongSize == 4)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return loadCryptoLibrary40();
                    }
                    else
                    {
                        return loadCryptoLibrary41();
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return loadCryptoLibrary80();
                    }
                    else
                    {
                        return loadCryptoLibrary81();
                    }
                }
            }

            /// <summary>
            /// Calls C_Initialize with only the OS-locking flag set and no mutex callbacks. A
            /// result of 0, or 401, counts as success, and C_GetInfo is then called to confirm the
            /// library answers and to log its details.
            /// </summary>
            private ulong loadCryptoLibrary40()
            {
                ulong ret = 0;
                var intArgs = new InternalWrapper.CK_C_INITIALIZE_ARGS40();
                intArgs.Flags = InternalWrapper.CKF_OS_LOCKING_OK;
                ret = libData.C_Initialize40(intArgs);
                if (ret == 0 || ret == 401)
                {
                    InternalWrapper.CK_INFO40 info = new InternalWrapper.CK_INFO40();
                    ret = libData.C_GetInfo40(ref info);
                    if (ret == 0)
                    {
                        telemetryClient.TrackTrace(string.Format("Crypto Library Initialized"));
                        telemetryClient.TrackTrace(string.Format("Manufacturer: {0}", Encoding.UTF8.GetString(info.ManufacturerId)));
                        telemetryClient.TrackTrace(string.Format("Description: {0}", Encoding.UTF8.GetString(info.LibraryDescription)));
                        // CK_VERSION.ToString prints "major.minor", so bytes 2 and 20 are logged
                        // as "2.20".
                        telemetryClient.TrackTrace(string.Format("Version: {0}", info.LibraryVersion.ToString()));
                        isInitialized = true;
                        // A 401 result from C_Initialize followed by a successful C_GetInfo is
                        // also reported as 0.
                        ret = 0;
                    }
                    else
                    {
                        // The nonzero code from C_GetInfo is returned, and isInitialized stays
                        // false.
                        LastError = "LoadCryptoLibrary failed";
                    }
                }
                else
                {
                    LastError = "LoadCryptoLibrary failed";
                }
                return ret;
            }
            /// <summary>
            /// Same steps as loadCryptoLibrary40, using the Pack = 1 structures.
            /// </summary>
            private ulong loadCryptoLibrary41()
            {
                ulong ret = 0;
                var intArgs = new InternalWrapper.CK_C_INITIALIZE_ARGS41();
                intArgs.Flags = InternalWrapper.CKF_OS_LOCKING_OK;
                ret = libData.C_Initialize41(intArgs);
                if (ret == 0 || ret == 401)
                {
                    InternalWrapper.CK_INFO41 info = new InternalWrapper.CK_INFO41();
                    ret = libData.C_GetInfo41(ref info);
                    if (ret == 0)
                    {
                        telemetryClient.TrackTrace(string.Format("Crypto Library Initialized"));
                        telemetryClient.TrackTrace(string.Format("Manufacturer: {0}", Encoding.UTF8.GetString(info.ManufacturerId)));
                        telemetryClient.TrackTrace(string.Format("Description: {0}", Encoding.UTF8.GetString(info.LibraryDescription)));
                        telemetryClient.TrackTrace(string.Format("Version: {0}", info.LibraryVersion.ToString()));
                        isInitialized = true;
                        ret = 0;
                    }
                    else
                    {
                        LastError = "LoadCryptoLibrary failed";
                    }
                }
                else
                {
                    LastError = "LoadCryptoLibrary failed";
                }
                return ret;
            }
            /// <summary>
            /// Same steps as loadCryptoLibrary40, using the 64-bit flag and info structures with
            /// default packing.
            /// </summary>
            private ulong loadCryptoLibrary80()
            {
                ulong ret = 0;
                var intArgs = new InternalWrapper.CK_C_INITIALIZE_ARGS80();
                intArgs.Flags = InternalWrapper.CKF_OS_LOCKING_OK;
                ret = libData.C_Initialize80(intArgs);
                if (ret == 0 || ret == 401)
                {
                    InternalWrapper.CK_INFO80 info = new InternalWrapper.CK_INFO80();
                    ret = libData.C_GetInfo80(ref info);
                    if (ret == 0)
                    {
                        telemetryClient.TrackTrace(string.Format("Crypto Library Initialized"));
                        telemetryClient.TrackTrace(string.Format("Manufacturer: {0}", Encoding.UTF8.GetString(info.ManufacturerId)));
                        telemetryClient.TrackTrace(string.Format("Description: {0}", Encoding.UTF8.GetString(info.LibraryDescription)));
                        telemetryClient.TrackTrace(string.Format("Version: {0}", info.LibraryVersion.ToString()));
                        isInitialized = true;
                        ret = 0;
                    }
                    else
                    {
                        LastError = "LoadCryptoLibrary failed";
                    }
                }
                else
                {
                    LastError = "LoadCryptoLibrary failed";
                }
                return ret;
            }
            /// <summary>
            /// Same steps as loadCryptoLibrary80, using the Pack = 1 structures.
            /// </summary>
            private ulong loadCryptoLibrary81()
            {
                ulong ret = 0;
                var intArgs = new InternalWrapper.CK_C_INITIALIZE_ARGS81();
                intArgs.Flags = InternalWrapper.CKF_OS_LOCKING_OK;
                ret = libData.C_Initialize81(intArgs);
                if (ret == 0 || ret == 401)
                {
                    InternalWrapper.CK_INFO81 info = new InternalWrapper.CK_INFO81();
                    ret = libData.C_GetInfo81(ref info);
                    if (ret == 0)
                    {
                        telemetryClient.TrackTrace(string.Format("Crypto Library Initialized"));
                        telemetryClient.TrackTrace(string.Format("Manufacturer: {0}", Encoding.UTF8.GetString(info.ManufacturerId)));
                        telemetryClient.TrackTrace(string.Format("Description: {0}", Encoding.UTF8.GetString(info.LibraryDescription)));
                        telemetryClient.TrackTrace(string.Format("Version: {0}", info.LibraryVersion.ToString()));
                        isInitialized = true;
                        ret = 0;
                    }
                    else
                    {
                        LastError = "LoadCryptoLibrary failed";
                    }
                }
                else
                {
                    LastError = "LoadCryptoLibrary failed";
                }
                return ret;
            }

            /// <summary>
            /// Calls C_Finalize, frees the library handle and sets libData to null; the wrapper
            /// cannot make native calls afterwards until setReader or DoInitialize loads the
            /// library again.
            /// </summary>
            public ulong UnloadCryptoLibrary()
            {
                if (InternalWrapper.UnmanagedLongSize == 4)
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return unloadCryptoLibrary40();
                    }
                    else
                    {
                        return unloadCryptoLibrary41();
                    }
                }
                else
                {
                    if (InternalWrapper.StructPackingSize == 0)
                    {
                        return unloadCryptoLibrary80();
                    }
                    else
                    {
                        return unloadCryptoLibrary81();
                    }
                }
            }
            
            /// <summary>
            /// A result of 0, or 144, marks the wrapper uninitialized and returns 0; any other code
            /// is returned unchanged. The library handle is freed in every case, and libData
            /// becomes null.
            /// </summary>
            private ulong unloadCryptoLibrary40()
            {
                uint ret = libData.C_Finalize40(IntPtr.Zero);
                if (ret == 0 || ret == 144)
                {
                    isInitialized = false;
                    ret = 0;
                }
                InternalWrapper.FinalizeLibrary(libData);
                libData = null;
                return ret;
            }
            /// <summary>
            /// Same steps as unloadCryptoLibrary40, through the Pack = 1 delegate.
            /// </summary>
            private ulong unloadCryptoLibrary41()
            {
                uint ret = libData.C_Finalize41(IntPtr.Zero);
                if (ret == 0 || ret == 144)
                {
                    isInitialized = false;
                    ret = 0;
                }
                InternalWrapper.FinalizeLibrary(libData);
                libData = null;
                return ret;
            }
            /// <summary>
            /// Same steps as unloadCryptoLibrary40, with a 64-bit return code.
            /// </summary>
            private ulong unloadCryptoLibrary80()
            {
                ulong ret = libData.C_Finalize80(IntPtr.Zero);
                if (ret == 0 || ret == 144)
                {
                    isInitialized = false;
                    ret = 0;
                }
                InternalWrapper.FinalizeLibrary(libData);
                libData = null;
                return ret;
            }
            /// <summary>
            /// Same steps as unloadCryptoLibrary80, through the Pack = 1 delegate.
            /// </summary>
            private ulong unloadCryptoLibrary81()
            {
                ulong ret = libData.C_Finalize81(IntPtr.Zero);
                if (ret == 0 || ret == 144)
                {
                    isInitialized = false;
                    ret = 0;
                }
                InternalWrapper.FinalizeLibrary(libData);
                libData = null;
                return ret;
            }
            #endregion
        }

        /// <summary>
        /// Defines the public data and methods provided by the unmanaged SSCD library
        /// </summary>
        internal class InternalWrapper
        {
            /// <summary>
            /// 0 on Unix and macOS, where the structures use default alignment, and 1 elsewhere,
            /// where they use Pack = 1. The value is computed once and cached in a static field.
            /// </summary>
            public static int StructPackingSize
            {
                get
                {
                    if (_structPackingSize != -1)
                        return _structPackingSize;

                    /*
                     * Struct sizes depend on OS used. So test if we are running
                     * on unix and set the size accoridingly.
                     */
                    if (Environment.OSVersion.Platform == PlatformID.Unix
                    || Environment.OSVersion.Platform == PlatformID.MacOSX)
                    {
                        _structPackingSize = 0;
                    }
                    else
                    {
                        _structPackingSize = 1;
                    }

                    return _structPackingSize;
                }
            }
            /// <summary>
            /// -1 marks "not computed yet", because 0 is a valid result.
            /// </summary>
            private static int _structPackingSize = -1;
            /// <summary>
            /// The size of the C type long in the native library: the pointer size on Unix and
            /// macOS (8 in a 64-bit process), and always 4 on Windows, where long stays 32 bits in
            /// 64-bit processes.
            /// </summary>
            public static int UnmanagedLongSize
            {
                get
                {
                    if (_unmanagedLongSize != 0)
                        return _unmanagedLongSize;

                    /*
                     * Unmanaged size depends on OS used. So test if we are running
                     * on unix and set the size accoridingly.
                     */
                    if (Environment.OSVersion.Platform == PlatformID.Unix
                    || Environment.OSVersion.Platform == PlatformID.MacOSX)
                    {
                        _unmanagedLongSize = IntPtr.Size;
                    }
                    else
                    {
                        _unmanagedLongSize = 4;
                    }

                    return _unmanagedLongSize;
                }
            }
            /// <summary>
            /// 0 marks "not computed yet", because every real result is 4 or 8.
            /// </summary>
            private static int _unmanagedLongSize = 0;

            // structure definition
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public class CK_C_INITIALIZE_ARGS40
            {
                public IntPtr CreateMutex = IntPtr.Zero;
                public IntPtr DestroyMutex = IntPtr.Zero;
                public IntPtr LockMutex = IntPtr.Zero;
                public IntPtr UnlockMutex = IntPtr.Zero;
                /// <summary>
                /// 32-bit flags to match a 4-byte unmanaged long; the 80 and 81 variants use 64
                /// bits.
                /// </summary>
                public UInt32 Flags;
                public IntPtr Reserved = IntPtr.Zero;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public class CK_C_INITIALIZE_ARGS41
            {
                public IntPtr CreateMutex = IntPtr.Zero;
                public IntPtr DestroyMutex = IntPtr.Zero;
                public IntPtr LockMutex = IntPtr.Zero;
                public IntPtr UnlockMutex = IntPtr.Zero;
                public UInt32 Flags;
                public IntPtr Reserved = IntPtr.Zero;
            }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public class CK_C_INITIALIZE_ARGS80
            {
                public IntPtr CreateMutex = IntPtr.Zero;
                public IntPtr DestroyMutex = IntPtr.Zero;
                public IntPtr LockMutex = IntPtr.Zero;
                public IntPtr UnlockMutex = IntPtr.Zero;
                public UInt64 Flags;
                public IntPtr Reserved = IntPtr.Zero;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public class CK_C_INITIALIZE_ARGS81
            {
                public IntPtr CreateMutex = IntPtr.Zero;
                public IntPtr DestroyMutex = IntPtr.Zero;
                public IntPtr LockMutex = IntPtr.Zero;
                public IntPtr UnlockMutex = IntPtr.Zero;
                public UInt64 Flags;
                public IntPtr Reserved = IntPtr.Zero;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_VERSION40
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Major;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Minor;

                public override string ToString()
                {
                    // Prints "major.minor"; for example, Major {2} and Minor {20} give "2.20".
                    return String.Format("{0}.{1}", Major[0], Minor[0]);
                }
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_VERSION41
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Major;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Minor;

                public override string ToString()
                {
                    return String.Format("{0}.{1}", Major[0], Minor[0]);
                }
            }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_VERSION80
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Major;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Minor;

                public override string ToString()
                {
                    return String.Format("{0}.{1}", Major[0], Minor[0]);
                }
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_VERSION81
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Major;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
                public byte[] Minor;

                public override string ToString()
                {
                    return String.Format("{0}.{1}", Major[0], Minor[0]);
                }
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_ATTRIBUTE40
            {
                public uint type;
                public IntPtr value;
                public uint valueLen;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_ATTRIBUTE41
            {
                public uint type;
                public IntPtr value;
                public uint valueLen;
            }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_ATTRIBUTE80
            {
                public ulong type;
                public IntPtr value;
                public ulong valueLen;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_ATTRIBUTE81
            {
                public ulong type;
                public IntPtr value;
                public ulong valueLen;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_INFO40
            {
                public CK_VERSION40 CryptokiVersion;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt32 Flags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] LibraryDescription;
                public CK_VERSION40 LibraryVersion;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_INFO41
            {
                public CK_VERSION41 CryptokiVersion;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt32 Flags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] LibraryDescription;
                public CK_VERSION41 LibraryVersion;
            }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_INFO80
            {
                public CK_VERSION80 CryptokiVersion;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt64 Flags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] LibraryDescription;
                public CK_VERSION80 LibraryVersion;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_INFO81
            {
                public CK_VERSION81 CryptokiVersion;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt64 Flags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] LibraryDescription;
                public CK_VERSION81 LibraryVersion;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_SLOT_INFO40
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] SlotDescription;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt32 Flags;
                public CK_VERSION40 HardwareVersion;
                public CK_VERSION40 FirmwareVersion;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_SLOT_INFO41
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] SlotDescription;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt32 Flags;
                public CK_VERSION41 HardwareVersion;
                public CK_VERSION41 FirmwareVersion;
            }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct CK_SLOT_INFO80
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] SlotDescription;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt64 Flags;
                public CK_VERSION80 HardwareVersion;
                public CK_VERSION80 FirmwareVersion;
            }
            [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
            public struct CK_SLOT_INFO81
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
                public byte[] SlotDescription;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] ManufacturerId;
                public UInt64 Flags;
                public CK_VERSION81 HardwareVersion;
                public CK_VERSION81 FirmwareVersion;
            }

            // delegate definition
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_CloseSession_Delegate40(UInt32 session);
            /// <summary>
            /// Each native export has four delegate types, one per long-size and packing variant,
            /// and all four are bound to the same exported symbol. All use the Cdecl calling
            /// convention.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_CloseSession_Delegate41(UInt32 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_CloseSession_Delegate80(UInt64 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_CloseSession_Delegate81(UInt64 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_Finalize_Delegate40(IntPtr reserved);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_Finalize_Delegate41(IntPtr reserved);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_Finalize_Delegate80(IntPtr reserved);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_Finalize_Delegate81(IntPtr reserved);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjectsFinal_Delegate40(UInt32 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjectsFinal_Delegate41(UInt32 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjectsFinal_Delegate80(UInt64 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjectsFinal_Delegate81(UInt64 session);
            /// <summary>
            /// The template is passed as an array; the code always passes a count of 0, so the
            /// contents are not read as a filter.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjectsInit_Delegate40(UInt32 session, CK_ATTRIBUTE40[] template, UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjectsInit_Delegate41(UInt32 session, CK_ATTRIBUTE41[] template, UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjectsInit_Delegate80(UInt64 session, CK_ATTRIBUTE80[] template, UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjectsInit_Delegate81(UInt64 session, CK_ATTRIBUTE81[] template, UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjects_Delegate40(UInt32 session, UInt32[] objectId, UInt32 maxObjectCount, ref UInt32 objectCount);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_FindObjects_Delegate41(UInt32 session, UInt32[] objectId, UInt32 maxObjectCount, ref UInt32 objectCount);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjects_Delegate80(UInt64 session, UInt64[] objectId, UInt64 maxObjectCount, ref UInt64 objectCount);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_FindObjects_Delegate81(UInt64 session, UInt64[] objectId, UInt64 maxObjectCount, ref UInt64 objectCount);
            /// <summary>
            /// The template is marked In and Out so that the length the library writes into
            /// valueLen comes back to the managed array.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetAttributeValue_Delegate40(UInt32 session, UInt32 objectId, [In, Out]CK_ATTRIBUTE40[] template, UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetAttributeValue_Delegate41(UInt32 session, UInt32 objectId, [In, Out]CK_ATTRIBUTE41[] template, UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetAttributeValue_Delegate80(UInt64 session, UInt64 objectId, [In, Out]CK_ATTRIBUTE80[] template, UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetAttributeValue_Delegate81(UInt64 session, UInt64 objectId, [In, Out]CK_ATTRIBUTE81[] template, UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetInfo_Delegate40(ref CK_INFO40 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetInfo_Delegate41(ref CK_INFO41 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetInfo_Delegate80(ref CK_INFO80 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetInfo_Delegate81(ref CK_INFO81 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetSlotInfo_Delegate40(UInt32 slotId, ref CK_SLOT_INFO40 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetSlotInfo_Delegate41(UInt32 slotId, ref CK_SLOT_INFO41 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetSlotInfo_Delegate80(UInt64 slotId, ref CK_SLOT_INFO80 info);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetSlotInfo_Delegate81(UInt64 slotId, ref CK_SLOT_INFO81 info);
            /// <summary>
            /// tokenPresent is marshalled as a single byte; a null slotList asks only for the
            /// count.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetSlotList_Delegate40([MarshalAs(UnmanagedType.U1)] bool tokenPresent, UInt32[] slotList, ref UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_GetSlotList_Delegate41([MarshalAs(UnmanagedType.U1)] bool tokenPresent, UInt32[] slotList, ref UInt32 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetSlotList_Delegate80([MarshalAs(UnmanagedType.U1)] bool tokenPresent, UInt64[] slotList, ref UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_GetSlotList_Delegate81([MarshalAs(UnmanagedType.U1)] bool tokenPresent, UInt64[] slotList, ref UInt64 count);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_Initialize_Delegate40(CK_C_INITIALIZE_ARGS40 args);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_Initialize_Delegate41(CK_C_INITIALIZE_ARGS41 initArgs);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_Initialize_Delegate80(CK_C_INITIALIZE_ARGS80 initArgs);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_Initialize_Delegate81(CK_C_INITIALIZE_ARGS81 initArgs);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_OpenSession_Delegate40(UInt32 slotId, UInt32 flags, IntPtr application, IntPtr notify, ref UInt32 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt32 C_OpenSession_Delegate41(UInt32 slotId, UInt32 flags, IntPtr application, IntPtr notify, ref UInt32 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_OpenSession_Delegate80(UInt64 slotId, UInt64 flags, IntPtr application, IntPtr notify, ref UInt64 session);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UInt64 C_OpenSession_Delegate81(UInt64 slotId, UInt64 flags, IntPtr application, IntPtr notify, ref UInt64 session);
            /// <summary>
            /// C_RKSign returns int in every variant, unlike the other exports, so the sign methods
            /// convert the result to ulong themselves.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int C_RKSign_Delegate40(IntPtr tbsData, uint tbsDataLen, IntPtr signature, ref uint signatureLen);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int C_RKSign_Delegate41(IntPtr tbsData, uint tbsDataLen, IntPtr signature, ref uint signatureLen);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int C_RKSign_Delegate80(IntPtr tbsData, ulong tbsDataLen, IntPtr signature, ref ulong signatureLen);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int C_RKSign_Delegate81(IntPtr tbsData, ulong tbsDataLen, IntPtr signature, ref ulong signatureLen);

            // defines
            public const uint CKF_OS_LOCKING_OK = 0x00000002;
            /// <summary>
            /// Values follow the PKCS#11 numbering. They are declared as uint, so passing them to
            /// the 64-bit variants widens them without changing their value.
            /// </summary>
            public const uint CKF_SERIAL_SESSION = 0x00000004;
            public const uint CKO_CERTIFICATE = 0x00000001;
            public const uint CKO_VENDOR_DEFINED = 0x80000000;
            public const uint CKO_PRIVATE_KEY = 0x00000003;

            public const UInt32 CKA_CLASS = 0x00000000;
            public const UInt32 CKA_LABEL = 0x00000003;
            public const UInt32 CKA_VALUE = 0x00000011;
            public const UInt32 CKA_ISSUER = 0x00000081;
            public const UInt32 CKA_ID = 0x00000102;
            public const UInt32 CKA_KEY_TYPE = 0x00000100;
            public const UInt32 CKA_SIGN = 0x00000108;
            public const UInt32 CKA_ECDSA_PARAMS = 0x00000180;
            public const UInt32 CKA_EC_PARAMS = 0x00000180;
            public const UInt32 CKA_EC_POINT = 0x00000181;

            public const UInt32 CKM_RSA_PKCS_KEY_PAIR_GEN = 0x00000000;
            public const UInt32 CKM_RSA_PKCS = 0x00000001;
            public const UInt32 CKM_SHA1_RSA_PKCS = 0x00000006;
            public const UInt32 CKM_SHA256_RSA_PKCS = 0x00000040;
            public const UInt32 CKM_RC2_KEY_GEN = 0x00000100;
            public const UInt32 CKM_RC2_CBC_PAD = 0x00000105;
            public const UInt32 CKM_DES_KEY_GEN = 0x00000120;
            public const UInt32 CKM_DES_CBC_PAD = 0x00000125;
            public const UInt32 CKM_DES2_KEY_GEN = 0x00000130;
            public const UInt32 CKM_DES3_KEY_GEN = 0x00000131;
            public const UInt32 CKM_DES3_CBC = 0x00000133;
            public const UInt32 CKM_DES3_CBC_PAD = 0x00000136;
            public const UInt32 CKM_SHA_1 = 0x00000220;
            public const UInt32 CKM_RIPEMD160 = 0x00000240;
            public const UInt32 CKM_SHA256 = 0x00000250;
            public const UInt32 CKM_ECDSA = 0x00001041;
            public const UInt32 CKM_ECDSA_SHA1 = 0x00001042;
            public const UInt32 CKM_AES_CTR = 0x00001086;

            public const uint CKK_RSA = 0x00000000;
            public const uint CKK_EC = 0x00000003;

            /// <summary>
            /// Slot flag tested in the slot info. Its value equals that of CKF_SERIAL_SESSION, but
            /// the two belong to different flag fields.
            /// </summary>
            public const uint CKF_HW_SLOT = 0x00000004;

            /// <summary>
            /// Selects the native library loader for the current platform
            /// </summary>
            /// <returns>The native library loader</returns>
            private static DllLoadUtils GetDllLoadUtils()
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Unix:
                        if (Directory.Exists("/Applications")
                        & Directory.Exists("/System")
                        & Directory.Exists("/Users")
                        & Directory.Exists("/Volumes"))
                        {
                            return new DllLoadUtilsMac();
                        }
                        return new DllLoadUtilsLinux();
                    case PlatformID.MacOSX:
                        return new DllLoadUtilsMac();
                    default:
                        return new DllLoadUtilsWindows();
                }
            }
            /// <summary>
            /// Loads the library from a fixed path on Unix and macOS, or by name on Windows, and
            /// throws if it cannot be loaded. It then binds each export into all four of its
            /// delegate fields.
            /// </summary>
            public static LibraryData InitializeLibrary()
            {
                LibraryData ld = new LibraryData();
                DllLoadUtils dllUtils = GetDllLoadUtils();

                ld.handle = IntPtr.Zero;
                // On Windows the bare DLL name is resolved through the standard DLL search order;
                // on Unix and macOS an absolute path is used.
                ld.handle = dllUtils.LoadLibrary(
              (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX) ? "/usr/lib/libASignP11.so" : "asignp11.dll"
            );

                if (ld.handle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Couldn't load the unmanaged library");
                }

                // A missing export throws: the Unix loaders throw on a dlsym error, and on Windows
                // a zero address makes GetDelegateForFunctionPointer throw ArgumentNullException.
                ld.C_Initialize40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Initialize"), typeof(InternalWrapper.C_Initialize_Delegate40)) as InternalWrapper.C_Initialize_Delegate40;
                ld.C_Initialize41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Initialize"), typeof(InternalWrapper.C_Initialize_Delegate41)) as InternalWrapper.C_Initialize_Delegate41;
                ld.C_Initialize80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Initialize"), typeof(InternalWrapper.C_Initialize_Delegate80)) as InternalWrapper.C_Initialize_Delegate80;
                ld.C_Initialize81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Initialize"), typeof(InternalWrapper.C_Initialize_Delegate81)) as InternalWrapper.C_Initialize_Delegate81;
                ld.C_Finalize40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Finalize"), typeof(InternalWrapper.C_Finalize_Delegate40)) as InternalWrapper.C_Finalize_Delegate40;
                ld.C_Finalize41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Finalize"), typeof(InternalWrapper.C_Finalize_Delegate41)) as InternalWrapper.C_Finalize_Delegate41;
                ld.C_Finalize80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Finalize"), typeof(InternalWrapper.C_Finalize_Delegate80)) as InternalWrapper.C_Finalize_Delegate80;
                ld.C_Finalize81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_Finalize"), typeof(InternalWrapper.C_Finalize_Delegate81)) as InternalWrapper.C_Finalize_Delegate81;
                ld.C_GetSlotList40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotList"), typeof(InternalWrapper.C_GetSlotList_Delegate40)) as InternalWrapper.C_GetSlotList_Delegate40;
                ld.C_GetSlotList41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotList"), typeof(InternalWrapper.C_GetSlotList_Delegate41)) as InternalWrapper.C_GetSlotList_Delegate41;
                ld.C_GetSlotList80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotList"), typeof(InternalWrapper.C_GetSlotList_Delegate80)) as InternalWrapper.C_GetSlotList_Delegate80;
                ld.C_GetSlotList81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotList"), typeof(InternalWrapper.C_GetSlotList_Delegate81)) as InternalWrapper.C_GetSlotList_Delegate81;
                ld.C_GetSlotInfo40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotInfo"), typeof(InternalWrapper.C_GetSlotInfo_Delegate40)) as InternalWrapper.C_GetSlotInfo_Delegate40;
                ld.C_GetSlotInfo41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotInfo"), typeof(InternalWrapper.C_GetSlotInfo_Delegate41)) as InternalWrapper.C_GetSlotInfo_Delegate41;
                ld.C_GetSlotInfo80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotInfo"), typeof(InternalWrapper.C_GetSlotInfo_Delegate80)) as InternalWrapper.C_GetSlotInfo_Delegate80;
                ld.C_GetSlotInfo81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetSlotInfo"), typeof(InternalWrapper.C_GetSlotInfo_Delegate81)) as InternalWrapper.C_GetSlotInfo_Delegate81;
                ld.C_GetInfo40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetInfo"), typeof(InternalWrapper.C_GetInfo_Delegate40)) as InternalWrapper.C_GetInfo_Delegate40;
                ld.C_GetInfo41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetInfo"), typeof(InternalWrapper.C_GetInfo_Delegate41)) as InternalWrapper.C_GetInfo_Delegate41;
                ld.C_GetInfo80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetInfo"), typeof(InternalWrapper.C_GetInfo_Delegate80)) as InternalWrapper.C_GetInfo_Delegate80;
                ld.C_GetInfo81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetInfo"), typeof(InternalWrapper.C_GetInfo_Delegate81)) as InternalWrapper.C_GetInfo_Delegate81;
                ld.C_OpenSession40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_OpenSession"), typeof(InternalWrapper.C_OpenSession_Delegate40)) as InternalWrapper.C_OpenSession_Delegate40;
                ld.C_OpenSession41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_OpenSession"), typeof(InternalWrapper.C_OpenSession_Delegate41)) as InternalWrapper.C_OpenSession_Delegate41;
                ld.C_OpenSession80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_OpenSession"), typeof(InternalWrapper.C_OpenSession_Delegate80)) as InternalWrapper.C_OpenSession_Delegate80;
                ld.C_OpenSession81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_OpenSession"), typeof(InternalWrapper.C_OpenSession_Delegate81)) as InternalWrapper.C_OpenSession_Delegate81;
                ld.C_CloseSession40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_CloseSession"), typeof(InternalWrapper.C_CloseSession_Delegate40)) as InternalWrapper.C_CloseSession_Delegate40;
                ld.C_CloseSession41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_CloseSession"), typeof(InternalWrapper.C_CloseSession_Delegate41)) as InternalWrapper.C_CloseSession_Delegate41;
                ld.C_CloseSession80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_CloseSession"), typeof(InternalWrapper.C_CloseSession_Delegate80)) as InternalWrapper.C_CloseSession_Delegate80;
                ld.C_CloseSession81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_CloseSession"), typeof(InternalWrapper.C_CloseSession_Delegate81)) as InternalWrapper.C_CloseSession_Delegate81;
                ld.C_FindObjectsInit40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsInit"), typeof(InternalWrapper.C_FindObjectsInit_Delegate40)) as InternalWrapper.C_FindObjectsInit_Delegate40;
                ld.C_FindObjectsInit41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsInit"), typeof(InternalWrapper.C_FindObjectsInit_Delegate41)) as InternalWrapper.C_FindObjectsInit_Delegate41;
                ld.C_FindObjectsInit80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsInit"), typeof(InternalWrapper.C_FindObjectsInit_Delegate80)) as InternalWrapper.C_FindObjectsInit_Delegate80;
                ld.C_FindObjectsInit81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsInit"), typeof(InternalWrapper.C_FindObjectsInit_Delegate81)) as InternalWrapper.C_FindObjectsInit_Delegate81;
                ld.C_FindObjects40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjects"), typeof(InternalWrapper.C_FindObjects_Delegate40)) as InternalWrapper.C_FindObjects_Delegate40;
                ld.C_FindObjects41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjects"), typeof(InternalWrapper.C_FindObjects_Delegate41)) as InternalWrapper.C_FindObjects_Delegate41;
                ld.C_FindObjects80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjects"), typeof(InternalWrapper.C_FindObjects_Delegate80)) as InternalWrapper.C_FindObjects_Delegate80;
                ld.C_FindObjects81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjects"), typeof(InternalWrapper.C_FindObjects_Delegate81)) as InternalWrapper.C_FindObjects_Delegate81;
                ld.C_FindObjectsFinal40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsFinal"), typeof(InternalWrapper.C_FindObjectsFinal_Delegate40)) as InternalWrapper.C_FindObjectsFinal_Delegate40;
                ld.C_FindObjectsFinal41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsFinal"), typeof(InternalWrapper.C_FindObjectsFinal_Delegate41)) as InternalWrapper.C_FindObjectsFinal_Delegate41;
                ld.C_FindObjectsFinal80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsFinal"), typeof(InternalWrapper.C_FindObjectsFinal_Delegate80)) as InternalWrapper.C_FindObjectsFinal_Delegate80;
                ld.C_FindObjectsFinal81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_FindObjectsFinal"), typeof(InternalWrapper.C_FindObjectsFinal_Delegate81)) as InternalWrapper.C_FindObjectsFinal_Delegate81;
                ld.C_GetAttributeValue40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetAttributeValue"), typeof(InternalWrapper.C_GetAttributeValue_Delegate40)) as InternalWrapper.C_GetAttributeValue_Delegate40;
                ld.C_GetAttributeValue41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetAttributeValue"), typeof(InternalWrapper.C_GetAttributeValue_Delegate41)) as InternalWrapper.C_GetAttributeValue_Delegate41;
                ld.C_GetAttributeValue80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetAttributeValue"), typeof(InternalWrapper.C_GetAttributeValue_Delegate80)) as InternalWrapper.C_GetAttributeValue_Delegate80;
                ld.C_GetAttributeValue81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_GetAttributeValue"), typeof(InternalWrapper.C_GetAttributeValue_Delegate81)) as InternalWrapper.C_GetAttributeValue_Delegate81;
                ld.C_RKSign40 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_RKSign"), typeof(InternalWrapper.C_RKSign_Delegate40)) as InternalWrapper.C_RKSign_Delegate40;
                ld.C_RKSign41 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_RKSign"), typeof(InternalWrapper.C_RKSign_Delegate41)) as InternalWrapper.C_RKSign_Delegate41;
                ld.C_RKSign80 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_RKSign"), typeof(InternalWrapper.C_RKSign_Delegate80)) as InternalWrapper.C_RKSign_Delegate80;
                ld.C_RKSign81 =
                Marshal.GetDelegateForFunctionPointer
                (dllUtils.GetProcAddress(ld.handle, "C_RKSign"), typeof(InternalWrapper.C_RKSign_Delegate81)) as InternalWrapper.C_RKSign_Delegate81;
                // The returned object owns the handle, which FinalizeLibrary frees.
                return ld;
            }

            /// <summary>
            /// Unloads the native library
            /// </summary>
            public static void FinalizeLibrary(LibraryData ld)
            {
                GetDllLoadUtils().FreeLibrary(ld.handle);
            }

            /// <summary>
            /// Wrapper for native library loading (Linux/Windows)
            /// </summary>
            private interface DllLoadUtils
            {
                /// <summary>
                /// Windows, Linux and macOS implement this interface so that InitializeLibrary and
                /// FinalizeLibrary need no platform checks of their own.
                /// </summary>
                IntPtr LoadLibrary(string fileName);
                void FreeLibrary(IntPtr handle);
                IntPtr GetProcAddress(IntPtr dllHandle, string name);
            }

            private class DllLoadUtilsWindows : DllLoadUtils
            {
                /// <summary>
                /// kernel32 imports with default ANSI string marshalling.
                /// </summary>
                [DllImport("kernel32")]
                static extern IntPtr LoadLibrary(string fileName);
                [DllImport("kernel32.dll")]
                static extern int FreeLibrary(IntPtr handle);

                [DllImport("kernel32.dll")]
                static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

                void DllLoadUtils.FreeLibrary(IntPtr handle)
                {
                    FreeLibrary(handle);
                }

                IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
                {
                    return GetProcAddress(dllHandle, name);
                }

                IntPtr DllLoadUtils.LoadLibrary(string fileName)
                {
                    return LoadLibrary(fileName);
                }
            }

            private class DllLoadUtilsLinux : DllLoadUtils
            {
                /// <summary>
                /// Imports from libdl.so.2 for dlopen, dlsym, dlclose and dlerror.
                /// </summary>
                [DllImport("libdl.so.2", EntryPoint = "dlopen")]
                static extern IntPtr dlopen(string fileName, int flags);

                [DllImport("libdl.so.2", EntryPoint = "dlsym")]
                static extern IntPtr dlsym(IntPtr handle, string symbol);

                [DllImport("libdl.so.2", EntryPoint = "dlclose")]
                static extern int dlclose(IntPtr handle);

                [DllImport("libdl.so.2", EntryPoint = "dlerror")]
                static extern IntPtr dlerror();

                /// <summary>
                /// RTLD_NOW asks dlopen to resolve all symbols at load time, so missing
                /// dependencies fail the load rather than a later call.
                /// </summary>
                private const int RTLD_NOW = 2;

                public IntPtr LoadLibrary(string fileName)
                {
                    return dlopen(fileName, RTLD_NOW);
                }

                public void FreeLibrary(IntPtr handle)
                {
                    dlclose(handle);
                }

                public IntPtr GetProcAddress(IntPtr dllHandle, string name)
                {
                    // clear previous errors if any
                    dlerror();
                    // A null result from dlsym can be a valid address, so failure is detected
                    // through dlerror instead; the earlier dlerror call clears any stale error.
                    var res = dlsym(dllHandle, name);
                    var errPtr = dlerror();
                    if (errPtr != IntPtr.Zero)
                    {
                        // The dlerror text is read as an ANSI string and included in the message.
                        throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
                    }
                    return res;
                }
            }

            private class DllLoadUtilsMac : DllLoadUtils
            {
                /// <summary>
                /// Same functions as on Linux, imported from libSystem.dylib.
                /// </summary>
                [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
                static extern IntPtr dlopen(string fileName, int flags);

                [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
                static extern IntPtr dlsym(IntPtr handle, string symbol);

                [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlclose")]
                static extern int dlclose(IntPtr handle);

                [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlerror")]
                static extern IntPtr dlerror();

                /// <summary>
                /// Same meaning as in the Linux loader.
                /// </summary>
                private const int RTLD_NOW = 2;

                public IntPtr LoadLibrary(string fileName)
                {
                    return dlopen(fileName, RTLD_NOW);
                }

                public void FreeLibrary(IntPtr handle)
                {
                    dlclose(handle);
                }

                public IntPtr GetProcAddress(IntPtr dllHandle, string name)
                {
                    // clear previous errors if any
                    dlerror();
                    var res = dlsym(dllHandle, name);
                    // Checked the same way as on Linux: only a non-null dlerror result means the
                    // lookup failed.
                    var errPtr = dlerror();
                    if (errPtr != IntPtr.Zero)
                    {
                        throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
                    }
                    return res;
                }
            }

            /// <summary>
            /// Holds the library handle and four delegates per export. Only the variant that the
            /// RKWrapper dispatchers select is ever called, but InitializeLibrary binds all of
            /// them.
            /// </summary>
            public class LibraryData
            {
                /// <summary>
                /// Zero until InitializeLibrary stores the loaded handle, and the value
                /// FinalizeLibrary passes to the loader.
                /// </summary>
                public IntPtr handle = IntPtr.Zero;
                public C_Initialize_Delegate40 C_Initialize40 = null;
                public C_Initialize_Delegate41 C_Initialize41 = null;
                public C_Initialize_Delegate80 C_Initialize80 = null;
                public C_Initialize_Delegate81 C_Initialize81 = null;
                public C_Finalize_Delegate40 C_Finalize40 = null;
                public C_Finalize_Delegate41 C_Finalize41 = null;
                public C_Finalize_Delegate80 C_Finalize80 = null;
                public C_Finalize_Delegate81 C_Finalize81 = null;
                public C_GetSlotList_Delegate40 C_GetSlotList40 = null;
                public C_GetSlotList_Delegate41 C_GetSlotList41 = null;
                public C_GetSlotList_Delegate80 C_GetSlotList80 = null;
                public C_GetSlotList_Delegate81 C_GetSlotList81 = null;
                public C_GetSlotInfo_Delegate40 C_GetSlotInfo40 = null;
                public C_GetSlotInfo_Delegate41 C_GetSlotInfo41 = null;
                public C_GetSlotInfo_Delegate80 C_GetSlotInfo80 = null;
                public C_GetSlotInfo_Delegate81 C_GetSlotInfo81 = null;
                public C_GetInfo_Delegate40 C_GetInfo40 = null;
                public C_GetInfo_Delegate41 C_GetInfo41 = null;
                public C_GetInfo_Delegate80 C_GetInfo80 = null;
                public C_GetInfo_Delegate81 C_GetInfo81 = null;
                public C_OpenSession_Delegate40 C_OpenSession40 = null;
                public C_OpenSession_Delegate41 C_OpenSession41 = null;
                public C_OpenSession_Delegate80 C_OpenSession80 = null;
                public C_OpenSession_Delegate81 C_OpenSession81 = null;
                public C_CloseSession_Delegate40 C_CloseSession40 = null;
                public C_CloseSession_Delegate41 C_CloseSession41 = null;
                public C_CloseSession_Delegate80 C_CloseSession80 = null;
                public C_CloseSession_Delegate81 C_CloseSession81 = null;
                public C_FindObjectsInit_Delegate40 C_FindObjectsInit40 = null;
                public C_FindObjectsInit_Delegate41 C_FindObjectsInit41 = null;
                public C_FindObjectsInit_Delegate80 C_FindObjectsInit80 = null;
                public C_FindObjectsInit_Delegate81 C_FindObjectsInit81 = null;
                public C_FindObjects_Delegate40 C_FindObjects40 = null;
                public C_FindObjects_Delegate41 C_FindObjects41 = null;
                public C_FindObjects_Delegate80 C_FindObjects80 = null;
                public C_FindObjects_Delegate81 C_FindObjects81 = null;
                public C_FindObjectsFinal_Delegate40 C_FindObjectsFinal40 = null;
                public C_FindObjectsFinal_Delegate41 C_FindObjectsFinal41 = null;
                public C_FindObjectsFinal_Delegate80 C_FindObjectsFinal80 = null;
                public C_FindObjectsFinal_Delegate81 C_FindObjectsFinal81 = null;
                public C_GetAttributeValue_Delegate40 C_GetAttributeValue40 = null;
                public C_GetAttributeValue_Delegate41 C_GetAttributeValue41 = null;
                public C_GetAttributeValue_Delegate80 C_GetAttributeValue80 = null;
                public C_GetAttributeValue_Delegate81 C_GetAttributeValue81 = null;
                public C_RKSign_Delegate40 C_RKSign40 = null;
                public C_RKSign_Delegate41 C_RKSign41 = null;
                public C_RKSign_Delegate80 C_RKSign80 = null;
                public C_RKSign_Delegate81 C_RKSign81 = null;
            }
        }
    }
}
