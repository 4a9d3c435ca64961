/*
 * Paging request: optional search text, filter and sort lists, page number, size and count.
 */
namespace Common.Service.Pager.Models;

public class Page
{
    public string? Search { get; set; }

    public List<Where> Where { get; set; } = [];

    public List<Order> Order { get; set; } = [];

    public int Number { get; set; }

    public int Size { get; set; }

    public int Count { get; set; }
}
