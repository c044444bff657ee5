using System.Collections.Generic;
using BlackBox.Core;
using Xunit;

namespace BlackBox.Tests
{
    public class BarcodeTests
    {
        // Factory G01, mass production, 2015 (H), week 12, product O (5702), unit 123.
        private const string Barcode = "G012HW12O0123";

        [Fact]
        public void BothDecodersTurnABarcodeIntoTheSameSerialAndBack()
        {
            var decoder = new BarcodeDecoder();
            uint model, serial;
            Assert.True(decoder.ConvertSmartBarcodeToNWSerial(Barcode, out model, out serial));
            Assert.Equal(5702u, model);
            Assert.Equal(0x2918007Bu, serial);

            string back;
            Assert.True(decoder.ConvertNWSerialToSmartBarcode(serial, out back));
            Assert.Equal(Barcode, back);

            var sbr = new SBRBarcode();
            uint modelSet = 0;
            sbr.OnModelSet += m => modelSet = m;
            uint sbrSerial;
            Assert.True(sbr.ConvertToSerialNumber(Barcode, out sbrSerial));
            Assert.Equal(serial, sbrSerial);
            Assert.Equal(5702u, modelSet);

            Assert.True(sbr.ConvertToBarcode(serial, out back));
            Assert.Equal(Barcode, back);
        }

        [Fact]
        public void AMalformedBarcodeIsRejectedAndTheReasonLogged()
        {
            const string malformed = "G012HX12O0123";   // X where the week indicator W belongs
            var messages = new List<string>();

            var decoder = new BarcodeDecoder();
            ((IBarcode)decoder).OnLogging += messages.Add;
            uint model, serial;
            Assert.False(decoder.ConvertSmartBarcodeToNWSerial(malformed, out model, out serial));

            var sbr = new SBRBarcode();
            ((IBarcode)sbr).OnLogging += messages.Add;
            uint sbrSerial;
            Assert.False(sbr.ConvertToSerialNumber(malformed, out sbrSerial));

            Assert.Equal(2, messages.FindAll(m => m == "SmartBarcode - Unknown Week Indicator 'X'.").Count);
        }
    }
}
