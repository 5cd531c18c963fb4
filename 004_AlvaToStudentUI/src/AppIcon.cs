using System;
using System.Runtime.Versioning;
using System.Windows.Media.Imaging;

namespace AlvaTo.Student.UI;

/// <summary>
/// 앱 아이콘(<c>alvato.ico</c>) 을 트레이/타이틀바용 pack:// 리소스로 로드한다.
///
/// 한 번 로드해 Freeze 한 인스턴스를 캐시하며, 로드에 실패하면
/// null 을 반환해 트레이가 기본 아이콘으로 폴백한다.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AppIcon
{
    private const string ResourceUri = "pack://application:,,,/alvato.ico";

    private static readonly Lazy<BitmapImage?> s_source = new(Load);

    /// <summary>
    /// pack://application:,,,/alvato.ico 에서 로드한 BitmapImage(Freeze).
    /// 로드 실패 시 null — 트레이는 기본 아이콘으로 폴백한다.
    /// </summary>
    public static System.Windows.Media.ImageSource? TrayImageSource => s_source.Value;

    private static BitmapImage? Load()
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // The pack URI resolves only within a running WPF Application; outside one, the load
            // throws and null is returned.
            img.UriSource = new Uri(ResourceUri, UriKind.Absolute);
            // 로드 시점에 완전 디코딩해 둔다.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();

            // Freezing makes the cached image usable from threads other than the one that created
            // it.
            img.Freeze();

            return img;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
