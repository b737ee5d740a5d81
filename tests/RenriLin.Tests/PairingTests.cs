using System.Text;
using Claunia.PropertyList;
using Renrilin;
using Xunit;

namespace RenriLin.Tests
{
    public class PairingTests
    {
        [Fact]
        public void PlistRequestsRoundTripThroughTheParser()
        {
            var user = (NSDictionary)PropertyListParser.Parse(BinaryPlistConverter.EncodeUserID("renrilin"));
            Assert.Equal("pin", user.ObjectForKey("method").ToString());
            Assert.Equal("renrilin", user.ObjectForKey("user").ToString());
            Assert.Null(BinaryPlistConverter.EncodeUserID(null));

            byte[] pk = { 1, 2, 3 }, proof = { 4, 5 };
            byte[] both = BinaryPlistConverter.EncodePKAndProof(pk, proof);
            Assert.Equal(pk, BinaryPlistConverter.DecodePK(both));
            Assert.Equal(proof, BinaryPlistConverter.DecodeProof(both));
        }

        [Fact]
        public void SrpClientRefusesMissingInputsAndASecondRun()
        {
            var client = new AirPlaySRPClient();
            Assert.False(client.Process("user", "", new byte[] { 1 }, new byte[] { 2 }));
            Assert.True(client.IsErrorState);
            Assert.Null(client.Proof);

            var fresh = new AirPlaySRPClient();
            Assert.True(fresh.Process("user", "1234", new byte[16], Encoding.ASCII.GetBytes("server public key")));
            Assert.NotNull(fresh.PK);
            Assert.False(fresh.Process("user", "1234", new byte[16], new byte[] { 9 }));
            Assert.False(fresh.VerifyServerProof(new byte[] { 1, 2, 3 }));
        }
    }
}
