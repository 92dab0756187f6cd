/*
 * Opening a dropdown's list either keeps the built single column or re-lays it on screen as
 * columns. These tests check that: a list that would run off the screen becomes a grid of two
 * columns, a short list stays a single column with its top at the button's bottom, and a dropdown
 * outside the cheat panel keeps its vertical list. Each panel test opens panel page n and takes
 * dropdown n.
 */
using System.Linq;
using DebugTeleportNames;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ColumnTests : GameTest
{
    /// <summary>Opens a dropdown's list and gives the world corners of its rows, and the
    /// list.</summary>
    private static (Vector3[][] rows, RectTransform list) Open(Dropdown dropdown) =>
        (Host.OpenRows(dropdown), (RectTransform)dropdown.transform.Find("Dropdown List"));

    [Fact]
    public void AListRunningOffTheScreenOpensInColumnsOnTheScreen()
    {
        var (rows, list) = Open(Host.Dropdowns(Host.OpenPanel(5))[5]);
        Assert.Equal(23, rows.Length);
        // The first world corner of a rectangle is its bottom-left one, so the number of distinct
        // left edges is the number of columns.
        Assert.Equal(2, rows.Select(c => c[0].x).Distinct().Count());
        Assert.All(rows, c => Assert.True(Host.OnScreen(c)));
        Assert.NotNull(list.GetComponent<GridLayoutGroup>());
    }

    [Fact]
    public void WithMoreRoomAboveTheListOpensUpwardFromTheButtonsBottom()
    {
        Screen.SetResolution(1920, 420, false);
        Dropdown sirocco = Host.Dropdowns(Host.OpenPanel(5))[5];
        var corners = new Vector3[4];
        ((RectTransform)sirocco.transform).GetWorldCorners(corners);
        var (rows, list) = Open(sirocco);
        Assert.All(rows, c => Assert.True(Host.OnScreen(c)));
        // On a 420-pixel-high screen the grid's box, its lowest row plus its bottom padding, rests
        // on the button's bottom edge, to one decimal place, so the list grows upward.
        Assert.Equal(corners[0].y, rows.Min(c => c[0].y) - list.GetComponent<GridLayoutGroup>().padding.bottom, 1);
    }

    [Fact]
    public void AListThatFitsStaysOneColumnBelowItsButton()
    {
        Dropdown berg = Host.Dropdowns(Host.OpenPanel(3))[3];
        var button = new Vector3[4];
        ((RectTransform)berg.transform).GetWorldCorners(button);
        var (rows, list) = Open(berg);
        Assert.Single(rows.Select(c => c[0].x).Distinct());
        Assert.Null(list.GetComponent<GridLayoutGroup>());
        // The list's pivot sits at its top, so its position being level with the button's
        // bottom-left corner means the list hangs straight below the button.
        Assert.Equal(button[0].y, list.position.y);
    }

    [Fact]
    public void ADropdownOutsideTheCheatPanelIsLeftAsBuilt()
    {
        // A bare 300 by 30 rectangle high on the screen, with no panel above it, carrying 40
        // options.
        var rect = (RectTransform)new GameObject("Other", typeof(RectTransform)).transform;
        rect.sizeDelta = new Vector2(300f, 30f);
        rect.position = new Vector3(200f, 1000f, 0f);
        var dropdown = rect.gameObject.AddComponent<Dropdown>();
        dropdown.options.AddRange(Enumerable.Range(0, 40).Select(i => new Dropdown.OptionData("Option " + i)));
        var (rows, list) = Open(dropdown);
        Assert.Single(rows.Select(c => c[0].x).Distinct());
        Assert.NotNull(list.GetComponent<VerticalLayoutGroup>());
        // At least one row off screen shows that no column layout was applied.
        Assert.Contains(rows, c => !Host.OnScreen(c));
    }
}
