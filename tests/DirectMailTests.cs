/*
 * Tests DirectMail against local servers. MailServersFixture starts dnsmasq and waits until it
 * answers an MX query for example.test, then starts aiosmtpd and waits for port 25. Last, it
 * points the registry's NameServer value at dnsmasq, and Dispose restores or deletes that value.
 * The text aiosmtpd prints is gathered into Received, which the delivery test searches. The tests
 * cover the MX lookup, a full delivery and the rejection of an address without an at sign.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using TempReportCore.Communication;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Debian's dnsmasq on 127.0.0.1:53 (the MX of example.test is mail.example.test, 127.0.0.1) and aiosmtpd on
    /// 127.0.0.1:25 as its mail exchanger; the registry's NameServer points DirectMail at dnsmasq
    /// </summary>
    public class MailServersFixture : IDisposable
    {
        private const string ParametersKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        private Process dns;
        private Process smtp;
        /// <summary>
        /// This stays null when the value did not exist before, and Dispose then deletes the value
        /// instead of writing it back.
        /// </summary>
        private object oldNameServer;
        public StringBuilder Received = new StringBuilder();

        public MailServersFixture()
        {
            dns = Start("dnsmasq", "--no-daemon --port=53 --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts "
                + "--mx-host=example.test,mail.example.test,10 --host-record=mail.example.test,127.0.0.1");
            GatewayFixture.WaitFor(() => DirectMail.GetIPHostEntry("example.test", DirectMail.QueryType.MailExchange, IPAddress.Loopback));
            // -u keeps Python's output unbuffered, so each line reaches OutputDataReceived as soon
            // as it is printed. -n skips the setuid step, and -l sets the listen address.
            smtp = Start("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25");
            // This handler runs on a reader thread while the tests read Received, so both sides
            // lock it.
            smtp.OutputDataReceived += (sender, e) => { lock (Received) Received.AppendLine(e.Data); };
            smtp.BeginOutputReadLine();
            GatewayFixture.WaitForPort(25);
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(ParametersKey))
            {
                oldNameServer = key.GetValue("NameServer");
                key.SetValue("NameServer", "127.0.0.1, 127.0.0.1");
            }
        }

        private static Process Start(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Dispose()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(ParametersKey))
            {
                if (oldNameServer == null)
                {
                    key.DeleteValue("NameServer");
                }
                else
                {
                    key.SetValue("NameServer", oldNameServer);
                }
            }
            dns.Kill();
            smtp.Kill();
        }
    }

    public class DirectMailTests : IClassFixture<MailServersFixture>
    {
        private MailServersFixture servers;

        public DirectMailTests(MailServersFixture servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void MailExchangeIsFoundThroughTheDnsServer()
        {
            IPHostEntry entry = DirectMail.GetIPHostEntry("example.test", DirectMail.QueryType.MailExchange, new[] { "127.0.0.1" });

            // The alias and the address come from dnsmasq's --mx-host and --host-record options.
            Assert.Equal(new[] { "mail.example.test" }, entry.Aliases);
            Assert.Equal(new[] { IPAddress.Loopback }, entry.AddressList);
        }

        [Fact]
        public void MailIsDeliveredToTheRecipientsMailExchange()
        {
            // A fresh Guid in the subject keeps output from any other message from satisfying the
            // wait.
            string subject = "Alarm " + Guid.NewGuid().ToString("N");

            Assert.True(DirectMail.Send("alarms@tempreport.test", "user@example.test", subject, "Logger 101 is too warm."));

            string received = GatewayFixture.WaitFor(delegate
            {
                lock (servers.Received)
                {
                    string text = servers.Received.ToString();
                    // Both the subject and words of the body must appear in the output before the
                    // text is taken.
                    return text.Contains(subject) && text.Contains("too warm") ? text : null;
                }
            });
            Assert.Contains("user@example.test", received);
        }

        [Fact]
        public void AddressWithoutAtSignIsRejected()
        {
            ArgumentException error = Assert.Throws<ArgumentException>(() => DirectMail.Send("alarms@tempreport.test", "nobody", "x", "y"));
            // Only the recipient lacks an at sign here, and the exception must name emailAddress
            // as its parameter.
            Assert.Equal("emailAddress", error.ParamName);
        }
    }
}
