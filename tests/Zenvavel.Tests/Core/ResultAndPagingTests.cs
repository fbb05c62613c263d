using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Tests.Core;

public sealed class ResultAndPagingTests
{
    [Fact]
    public void Failure_carries_its_error_and_refuses_a_value()
    {
        var error = new Error("x.failed", "failed");
        var result = Result.Failure<int>(error);

        Assert.True(result.IsFailure);
        Assert.Same(error, result.Error);
        Assert.Throws<InvalidOperationException>(() => result.Value);
        Result plain = result;
        Assert.Equal("x.failed", plain.Error.Code);
    }

    [Fact]
    public void Success_carries_its_value_and_has_no_error()
    {
        var result = Result.Success("ok");

        Assert.True(result.IsSuccess);
        Assert.Equal("ok", result.Value);
        Assert.Throws<InvalidOperationException>(() => result.Error);
    }

    [Theory]
    [InlineData(0, 0, 50, 1, PagedQuery.DefaultPageSize)]
    [InlineData(-3, 500, 50, 1, 50)]
    [InlineData(4, 10, 50, 4, 10)]
    public void Normalize_brings_page_and_size_into_range(int page, int size, int max, int expectedPage, int expectedSize)
    {
        var normalized = new PagedQuery { Page = page, PageSize = size, Search = "a" }.Normalize(max);

        Assert.Equal(expectedPage, normalized.Page);
        Assert.Equal(expectedSize, normalized.PageSize);
        Assert.Equal("a", normalized.Search);
    }

    [Fact]
    public void PagedResult_counts_pages_from_the_total()
    {
        var page = new PagedResult<int>([1, 2], page: 2, pageSize: 2, totalCount: 5);

        Assert.Equal(3, page.TotalPages);
        Assert.True(page.HasNext);
        Assert.True(page.HasPrevious);
    }
}
