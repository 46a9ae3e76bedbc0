/*
 * Checks that BridgeMessage.Parse turns pipe-separated lines into typed messages and returns null
 * for a blank line.
 */
namespace DallaVio.Launcher;

public sealed class BridgeMessageTests
{
    /// <summary>
    /// A percent of 150 is clamped to 100, a non-numeric percent makes the whole line a LOG
    /// message, and GAME carries 100.
    /// </summary>
    [Theory]
    [InlineData("PROGRESS|42|Загрузка", "PROGRESS", 42, "Загрузка")]
    [InlineData("PROGRESS|150|Почти", "PROGRESS", 100, "Почти")]
    [InlineData("PROGRESS|много|Загрузка", "LOG", null, "PROGRESS|много|Загрузка")]
    [InlineData("GAME|Игра запущена", "GAME", 100, "Игра запущена")]
    [InlineData("EXIT|0", "EXIT", null, "0")]
    [InlineData("ERROR|Нет сети", "ERROR", null, "Нет сети")]
    [InlineData("просто строка", "LOG", null, "просто строка")]
    public void ParsesEachMessageType(string line, string type, int? percent, string text)
        => Assert.Equal(new BridgeMessage(type, percent, text), BridgeMessage.Parse(line));

    [Fact]
    public void BlankLineIsNoMessage() => Assert.Null(BridgeMessage.Parse("   "));
}
