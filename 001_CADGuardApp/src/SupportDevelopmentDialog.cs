/*
 * A support dialog where the user picks one of four tiers. Each button's click handler passes its
 * own button and recommendation text to SelectTier, which restyles the buttons and updates the
 * text. The constructor fits the window to the work area and then selects the first tier, so a
 * highlighted tier and its recommendation are shown from the moment the dialog opens. The brushes
 * are static and shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CADGuard.App
{
    /// <summary>
    /// 支持开发对话框 — 赞助档位选择
    /// </summary>
    public partial class SupportDevelopmentDialog : Window
    {
        private static readonly Brush SelectedBackground = new SolidColorBrush(Color.FromRgb(236, 238, 242));
        private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(46, 53, 70));
        private static readonly Brush DefaultBackground = Brushes.White;
        private static readonly Brush DefaultBorder = new SolidColorBrush(Color.FromRgb(221, 217, 209));

        public SupportDevelopmentDialog()
        {
            InitializeComponent();
            AboutWindowSizing.FitToWorkArea(this);

            // 默认推荐请喝一杯瑞幸
            SelectTier(LuckinButton, "推荐支持 ¥10");
        }

        private void OnLuckinClick(object sender, RoutedEventArgs e)
        {
            SelectTier(LuckinButton, "推荐支持 ¥10");
        }

        private void OnMannerClick(object sender, RoutedEventArgs e)
        {
            SelectTier(MannerButton, "推荐支持 ¥20");
        }

        private void OnStarbucksClick(object sender, RoutedEventArgs e)
        {
            SelectTier(StarbucksButton, "推荐支持 ¥30");
        }

        private void OnCatFoodClick(object sender, RoutedEventArgs e)
        {
            SelectTier(CatFoodButton, "支持多少都很感谢");
        }

        private void SelectTier(Button selected, string recommendation)
        {
            // Every button is reset before the chosen one is styled, so exactly one button stays
            // highlighted. The chosen button gets a darker border that is 2 units wide instead of
            // 1.
            foreach (var button in new[] { LuckinButton, MannerButton, StarbucksButton, CatFoodButton })
            {
                button.Background = DefaultBackground;
                button.BorderBrush = DefaultBorder;
                button.BorderThickness = new Thickness(1);
            }

            selected.Background = SelectedBackground;
            selected.BorderBrush = SelectedBorder;
            selected.BorderThickness = new Thickness(2);

            RecommendationText.Text = recommendation;
        }
    }
}
