namespace Proctor.Agent.Ui;

public static class BannerGeometry
{
    // The strip is as wide as the screen and around 4.5% of its height (~49 px on a
    // 1080-line panel), with the label text at half that height.
    public static (double Width, double Height, double FontSize) Compute(double screenWidth, double screenHeight)
    {
        // The floors of 34 px height and 14 pt text keep the strip legible on small screens; the
        // width never drops below 640.
        var height = Math.Max(screenHeight * 0.045, 34);
        var fontSize = Math.Max(height * 0.5, 14);
        return (Math.Max(screenWidth, 640), height, fontSize);
    }
}
