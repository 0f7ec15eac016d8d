/*
 * Checks that MwstType ids convert to Bexio's type and net flag and back again, and that
 * BexioDecimalConverter writes and reads decimals as culture-invariant strings.
 */
using MelveVo.Plugin.Misc.BexioAccounting;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

public class ValueMappingTests
{
    /// <summary>
    /// Including maps to (0, false), excluding to (0, true) and exempt to (2, true). Each pair must
    /// convert back to the same id.
    /// </summary>
    [Theory]
    [InlineData(BexioAccountingDefaults.MwstTypeIncluding, 0, false)]
    [InlineData(BexioAccountingDefaults.MwstTypeExcluding, 0, true)]
    [InlineData(BexioAccountingDefaults.MwstTypeExempt, 2, true)]
    public void MwstType_maps_to_bexio_and_back(int mwstTypeId, int bexioType, bool isNet)
    {
        var (type, net) = BexioAccountingDefaults.ToBexioMwstType(mwstTypeId);

        Assert.Equal((bexioType, isNet), (type, net));
        Assert.Equal(mwstTypeId, BexioAccountingDefaults.FromBexioMwstType(type, net));
    }

    private class Amounts
    {
        [JsonConverter(typeof(BexioDecimalConverter))] public decimal Value { get; set; }
        [JsonConverter(typeof(BexioDecimalConverter))] public decimal? Optional { get; set; }
    }

    [Fact]
    public void Decimals_are_written_and_read_as_invariant_strings()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // A non-invariant culture is set for the test and restored in finally.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-CH");
        try
        {
            // 1234.5000001 is written as the string "1234.5", and the null stays null.
            var json = JsonConvert.SerializeObject(new Amounts { Value = 1234.5000001m, Optional = null });
            Assert.Equal("{\"Value\":\"1234.5\",\"Optional\":null}", json);

            // Surrounding spaces are ignored and an empty string reads as null. A bare number is
            // also accepted, and the unparsable "x" does not make deserialization throw.
            var back = JsonConvert.DeserializeObject<Amounts>("{\"Value\":\" 12.35 \",\"Optional\":\"\"}");
            Assert.Equal(12.35m, back.Value);
            Assert.Null(back.Optional);
            Assert.Equal(7m, JsonConvert.DeserializeObject<Amounts>("{\"Value\":7,\"Optional\":\"x\"}").Value);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
