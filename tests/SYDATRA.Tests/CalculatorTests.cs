/*
 * Checks the counter and toner arithmetic in three parts. Counter formulas are stored as JSON with
 * weighted items; toner percentages come from a named method or from text; and the calculation
 * engine picks a strategy by numeric method id and reads a dictionary of raw readings. Readings
 * and Raw() fix the inputs, so each expected number can be traced by hand.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services.Calculators;

namespace SYDATRA.Tests;

public class CalculatorTests
{
    /// <summary>
    /// The black section takes function 1 at weight 1 and function 3 at weight 0.5. The colour
    /// section weighs function 2 by 2.
    /// </summary>
    private const string Formula = """
        {"blackItems":[{"oidFunctionId":1,"displayName":"흑백"},{"oidFunctionId":3,"displayName":"복사","weight":0.5}],
         "colorItems":[{"oidFunctionId":2,"displayName":"컬러","weight":2}]}
        """;

    private static readonly Dictionary<int, long> Readings = new() { [1] = 1000, [2] = 300, [3] = 5 };

    [Fact]
    public void FormulaCounters_WeightAndSumEachSection()
    {
        Assert.Equal(1002, CounterCalculator.CalculateBlack(Formula, Readings)); // 1000 + 2.5 rounded to even
        // 300 × 2 gives 600.
        Assert.Equal(600, CounterCalculator.CalculateColor(Formula, Readings));
        // The whole formula is black plus colour: 1002 + 600 = 1602.
        Assert.Equal(1602, CounterCalculator.CalculateFromFormula(Formula, Readings));
        Assert.Equal("[흑백] 흑백+복사×0.5 | [컬러] 컬러×2", CounterCalculator.FormulaToDisplayString(Formula));
    }

    [Fact]
    public void FormulaCounters_LegacyItemsCountAsBlack_BrokenJsonGivesZero()
    {
        const string legacy = """{"items":[{"oidFunctionId":2,"displayName":"합계"}]}""";
        // A formula with only the old items list counts toward black, so function 2 gives 300
        // there and 0 to colour.
        Assert.Equal(300, CounterCalculator.CalculateBlack(legacy, Readings));
        Assert.Equal(0, CounterCalculator.CalculateColor(legacy, Readings));
        // JSON that does not parse gives 0 instead of an exception, and the display text falls
        // back to its no-formula label.
        Assert.Equal(0, CounterCalculator.CalculateFromFormula("{not json", Readings));
        Assert.Equal("공식 없음", CounterCalculator.FormulaToDisplayString("{not json"));
    }

    /// <summary>
    /// MaxAndRemaining gives 333 of 1000 → 33, and MaxAndUsed gives 250 used of 1000 → 75. A
    /// max-based method without a max gives -1. 455 tenths → 45, dropping the half, and reverse 30
    /// → 70. Direct -2 passes through, while -7 becomes -1.
    /// </summary>
    [Theory]
    [InlineData("Direct", 75, null, 75)]
    [InlineData("MaxAndRemaining", 333, 1000, 33)]
    [InlineData("MaxAndUsed", 250, 1000, 75)]
    [InlineData("MaxAndRemaining", 333, null, -1)]
    [InlineData("TenthsPercentage", 455, null, 45)]
    [InlineData("ReversePercentage", 30, null, 70)]
    [InlineData("Direct", -2, null, -2)]
    [InlineData("Direct", -7, null, -1)]
    public void TonerPercent_ByMethod(string method, int level, int? max, int expected)
    {
        Assert.Equal(expected, TonerCalculator.CalculatePercent(method, level, max));
    }

    /// <summary>
    /// The text must be a plain integer. -3 passes through, while 101 (out of range) and a value
    /// with a percent sign both give -1, the same as null.
    /// </summary>
    [Theory]
    [InlineData("55", 55)]
    [InlineData("-3", -3)]
    [InlineData("101", -1)]
    [InlineData("50%", -1)]
    [InlineData(null, -1)]
    public void TonerPercent_FromText(string? value, int expected)
    {
        Assert.Equal(expected, TonerCalculator.CalculatePercent(value));
    }

    private static Dictionary<string, int?> Raw() => new()
    {
        ["TotalPages"] = 2000, ["BlackPrintCount"] = 1200, ["ColorPrintCount"] = 700, ["FaxCount"] = 50,
        ["BlackTonerLevel"] = 40, ["BlackTonerLevelMax"] = 200, ["CyanTonerLevel"] = 12, ["MagentaTonerLevel"] = 0, ["YellowTonerLevel"] = 90
    };

    /// <summary>
    /// 1900 is 1200 black plus 700 colour, and 1950 adds the 50 fax on top. Cyan stays 12 for every
    /// method.
    /// </summary>
    [Theory]
    [InlineData(1, 2000, 40)]   // SNMP 직접 값
    [InlineData(2, 1900, 40)]   // 컬러 합산
    [InlineData(3, 2000, 60)]   // 소모량 기반: 40% used
    [InlineData(4, 1950, 12)]   // 복합형: lowest positive level
    [InlineData(31, 2000, 20)]  // 잔량 기반: 40 of 200
    [InlineData(99, 2000, 40)]  // unknown ids fall back to method 1
    public void Engine_CounterAndTonerPerMethod(int methodId, int expectedCount, int expectedToner)
    {
        var result = new PrinterDataCalculationEngine().Calculate(methodId, Raw());

        Assert.Equal(expectedCount, result.TotalPrintCount);
        Assert.Equal(expectedToner, result.BlackTonerLevel);
        Assert.Equal(12, result.CyanTonerLevel);
        Assert.Equal(methodId, result.CalculationMethodId);
    }

    [Fact]
    public void Strategies_MissingReadings()
    {
        var empty = new Dictionary<string, int?> { ["BlackPrintCount"] = 30 };
        // With TotalPages missing, the direct counter falls back to the black count.
        Assert.Equal(30, new DirectCalculationStrategy().CalculateCounter(empty));
        // A negative level gives no consumption-based toner value.
        Assert.Null(new ConsumptionBasedCalculationStrategy().CalculateToner(new() { ["BlackTonerLevel"] = -1 }));
        // The remaining-capacity method needs a max reading, so a level alone gives null.
        Assert.Null(new RemainCapacityBasedCalculationStrategy().CalculateToner(new() { ["BlackTonerLevel"] = 40 }));
        // Method 5 evaluates the formula. OID_AB resolves to its own 20 rather than matching
        // OID_A, so the total is 100 + 20.
        Assert.Equal(120, new PrinterDataCalculationEngine().Calculate(5, new() { ["A"] = 100, ["AB"] = 20 }, "OID_A + OID_AB").TotalPrintCount);
        Assert.Null(new CustomFormulaCalculationStrategy(tonerFormula: "OID_A +").CalculateToner(new() { ["A"] = 40 })); // fails to parse
    }

    [Fact]
    public void Engine_TonerByMethodId()
    {
        var info = new TonerCalculationInfo
        {
            CalculationMethodId = 1,
            BlackTonerLevelOid = "1.1", BlackTonerMaxOid = "1.2",
            CyanTonerLevelOid = "2.1",
            MagentaTonerLevelOid = "3.1"
        };
        var values = new Dictionary<string, int?> { ["1.1"] = 150, ["1.2"] = 600, ["2.1"] = 20, ["3.1"] = null };

        var ratio = new PrinterDataCalculationEngine().CalculateToner(info, values);
        // The same info object is reused, with only its method id changed between calls.
        info.CalculationMethodId = 0;
        var direct = new PrinterDataCalculationEngine().CalculateToner(info, values);
        info.CalculationMethodId = 8;
        var used = new PrinterDataCalculationEngine().CalculateToner(info, values);

        // Method 1 gives 150 of a max of 600 = 25 percent.
        Assert.Equal(25, ratio.BlackTonerLevel);
        Assert.Null(ratio.CyanTonerLevel); // no max OID
        // Magenta has an OID but a null reading, and yellow has no OID at all.
        Assert.Null(ratio.MagentaTonerLevel);
        Assert.Null(ratio.YellowTonerLevel);
        Assert.Null(direct.BlackTonerLevel); // 150 is outside 0..100
        Assert.Equal(20, direct.CyanTonerLevel);
        // Method 8 reads 150 as used, so 600 − 150 leaves 75 percent.
        Assert.Equal(75, used.BlackTonerLevel); // 150 of 600 used
    }
}
