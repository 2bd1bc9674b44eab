using TMPro;
using Xunit;

/// <summary>
/// One short test a job of the program, run as a user runs it.
/// </summary>
public class JobTests : SceneTest
{
    [Fact]
    public void StartLoadsTheDefaultSettingsAndBuildsOneProbabilityRowPerAlgorithm()
    {
        Assert.Equal("3", Field<TMP_InputField>("gridWidthInputField").text);
        Assert.Equal("180", Field<TMP_InputField>("totalTimeInputField").text);
        Assert.Equal(Intersection.SubTypes.Length, Field<UnityEngine.RectTransform>("distributionContent").childCount);
        Assert.DoesNotContain("message:", output.ToString());
    }
}
