/*
 * One detail window serves both About features. The constructor fills the same named text blocks
 * and bullet list with either the virus-cleanup text or the drawing-cleanup text.
 */
using System.Windows;

namespace CADGuard.App
{
    public partial class AboutFeatureDetailDialog : Window
    {
        public AboutFeatureDetailDialog(AboutFeature feature)
        {
            InitializeComponent();
            AboutWindowSizing.FitToWorkArea(this);
            // Only VirusCleanup is tested. Every other AboutFeature value, including
            // DrawingCleanup, falls through to the drawing-cleanup content.
            if (feature == AboutFeature.VirusCleanup) ShowVirusCleanup();
            else ShowDrawingCleanup();
        }

        private void ShowVirusCleanup()
        {
            Title = "蠕虫病毒清理";
            HeadingText.Text = "蠕虫病毒清理";
            IntroText.Text = "CADCat 会检查常见 AutoCAD 启动脚本。确诊且可以安全处理的文件会尝试放入隔离区；处理失败会明确提示，拿不准的文件会留给你确认。";
            SectionHeadingText.Text = "常见检查目标";
            // The bullets are bound as a plain string array through ItemsSource, so the list's
            // item template decides how each line looks.
            BulletList.ItemsSource = new[]
            {
                "acad.fas、acaddoc.fas、acad.vlx",
                "acad.lsp、acaddoc.lsp、acad.mnl 和其他 MNL 文件",
                "beifen.bak、bankup.bak",
                "Wonbaful 家族等会自动复制、删了又出现的 CAD 脚本病毒"
            };
            NoteText.Text = "不读取、不移动、不删除 DWG 图纸；不常驻后台。隔离不是永久删除，之后可以在历史记录中恢复。";
        }

        private void ShowDrawingCleanup()
        {
            // The window title and the heading are set to the same text so the caption bar matches
            // the page.
            Title = "大文件清理";
            HeadingText.Text = "大文件清理";
            IntroText.Text = "CCC 已随 CADCat 一起安装，无需另外安装插件。需要清理时，在 AutoCAD 命令行输入 CCC，它只会处理当前打开的图纸，不属于病毒查杀。";
            SectionHeadingText.Text = "使用时会发生什么";
            BulletList.ItemsSource = new[]
            {
                "检查常见冗余数据、异常注释比例和大型顶层字典",
                "标准 PU 由你选择是否运行，默认不执行",
                "达到 500 条的其他大型字典只列为候选，必须再次确认才处理",
                "不会自动保存图纸；想撤回时可立即输入 U"
            };
            NoteText.Text = "CCC 只处理 AutoCAD 当前打开的图纸，不选择文件、不批量运行。清理后请先检查图纸，确认正常再保存。";
        }
    }
}
