/*
 * Checks each report's job-parameter parsing and its normalising methods: mixed-case property
 * names, defaults for blank or null text, JsonException for malformed JSON, and refusals of
 * missing or reversed values.
 */
using System.Text.Json;
using PelveRio.Reports;

namespace PelveRio.Tests;

/// <summary>The parameter rules every report rests on: parsing, normalising and their errors.</summary>
public sealed class ParamsTests
{
    [Fact]
    public void Sales_range_requires_both_dates_in_order_and_fields_are_cleaned()
    {
        // The from value carries a time of day that NormalizeRange cuts away, so the range is
        // valid within one day. The two spellings of quantity collapse to the first trimmed one,
        // and the blank entry is dropped.
        var parsed = SalesReportBuilderJobParams.Parse("""{"FROMDATE":"2026-03-05T18:00:00","toDate":"2026-03-05","selectedFields":[" Quantity ","quantity","","ean"]}""");
        Assert.Equal((new DateTime(2026, 3, 5), new DateTime(2026, 3, 5)), parsed.NormalizeRange());
        Assert.Equal(["Quantity", "ean"], parsed.NormalizeSelectedFields());

        Assert.Throws<ArgumentException>(() => SalesReportBuilderJobParams.Parse("""{"fromDate":"2026-03-05"}""").NormalizeRange());
        Assert.Throws<ArgumentException>(() => SalesReportBuilderJobParams.Parse("""{"fromDate":"2026-03-06","toDate":"2026-03-05"}""").NormalizeRange());
        // Build refuses a request without branch ids, and one naming an unknown field, with
        // ArgumentException even though its connection argument is null.
        Assert.Throws<ArgumentException>(() => SalesReportBuilderSql.Build(null!, SalesReportBuilderJobParams.Parse("""{"fromDate":"2026-03-01","toDate":"2026-03-02","selectedFields":["quantity"]}""")));
        Assert.Throws<ArgumentException>(() => SalesReportBuilderSql.Build(null!, SalesReportBuilderJobParams.Parse("""{"branchIds":[1],"fromDate":"2026-03-01","toDate":"2026-03-02","selectedFields":["nope"]}""")));
    }

    [Fact]
    public void Blank_or_null_job_text_gives_defaults_and_bad_json_throws()
    {
        Assert.Null(SalesReportBuilderJobParams.Parse(" ").BranchIds);
        Assert.Null(RfidTagReportJobParams.Parse("null").BranchIds);
        // ParseBranchIds gives an empty list for empty text but expects a JSON array, so an object
        // throws.
        Assert.Empty(StockAgeParams.ParseBranchIds(""));
        Assert.Throws<JsonException>(() => RfidTagReportJobParams.Parse("{branchIds:"));
        Assert.Throws<JsonException>(() => StockAgeParams.ParseBranchIds("""{"branchIds":[1]}"""));
    }

    [Fact]
    public void Other_reports_check_their_required_values()
    {
        // An unknown type falls back to quantity, and a known one is trimmed but keeps its case.
        Assert.Equal("quantity", StockDetailJobParams.Parse("""{"type":"weight"}""").Type);
        Assert.Equal("VALUE", StockDetailJobParams.Parse("""{"type":" VALUE "}""").Type);
        Assert.Throws<ArgumentException>(() => StockReportBuilderJobParams.Parse("""{"compareOnHand":true}""").NormalizeMinOnHand());
        Assert.Equal((false, 0m), StockReportBuilderJobParams.Parse("""{"minOnHand":5}""").NormalizeMinOnHand());
        Assert.Throws<ArgumentException>(() => StockAsAtJobParams.Parse("{}").RequireAsAtDate());
        // Duplicates and values below 1 are dropped: 3, 0, 3, -1, 5 becomes 3, 5.
        Assert.Equal([3L, 5L], StockAsAtJobParams.Parse("""{"branchIds":[3,0,3,-1,5]}""").NormalizeBranchIds());
        Assert.Throws<InvalidOperationException>(() => StockSalesJobParams.Parse("""{"fromDate":"2026-03-02","toDate":"2026-03-01"}""").NormalizeOrThrow());
        // ToEx is midnight of the day after the to-date, whatever its time of day.
        Assert.Equal(new DateTime(2026, 3, 2), StockSalesJobParams.Parse("""{"fromDate":"2026-03-01","toDate":"2026-03-01T10:00"}""").NormalizeOrThrow().ToEx);
    }
}
