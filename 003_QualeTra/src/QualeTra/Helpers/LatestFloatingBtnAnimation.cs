namespace QualeTra.Helpers
{
    // The last fade the conversation list gave its floating "new group" button.
    public enum LatestFloatingBtnAnimation
    {
        FadeToZero,
        FadeToOne
    }
}
