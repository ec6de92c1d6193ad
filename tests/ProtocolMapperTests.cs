/*
 * Checks that GetProtocolType maps http, https, file and ftp URIs to HTTP, HTTPS, SMB and FTP, and
 * maps an unrecognised scheme such as gopher to UNKNOWN.
 */
using System;
using Xunit;
using static Torritix.Asimov.Transfer.ProtocolMapper;

namespace Torritix.Asimov.Transfer.Tests
{
    public class ProtocolMapperTests
    {
        [Fact]
        public void SchemesMapToProtocols()
        {
            Assert.Equal(ProtocolType.HTTP, GetProtocolType(new Uri("http://host/a")));
            Assert.Equal(ProtocolType.HTTPS, GetProtocolType(new Uri("https://host/a")));
            // In this test, a file URI with a server name maps to SMB.
            Assert.Equal(ProtocolType.SMB, GetProtocolType(new Uri("file://server/share/a")));
            Assert.Equal(ProtocolType.FTP, GetProtocolType(new Uri("ftp://host/a")));
            Assert.Equal(ProtocolType.UNKNOWN, GetProtocolType(new Uri("gopher://host/a")));
        }
    }
}
