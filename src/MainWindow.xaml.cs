/*
 * Moves a blue square along Canvas.Left through keyframes, using a clock that starts stopped, and
 * lets buttons start it, stop it or export it as AVI. The export seeks the shared clock to each
 * frame time and saves the canvas to a temporary PNG with SaveImage. It then loads that file as a
 * System.Drawing bitmap and adds it to an AVI stream, which the first frame creates. The
 * constructor builds the clock through InitializeWindow before any handler can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using AviFile;
using Microsoft.Win32;

namespace Example01_DoubleAnimationUKF
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 定数
        /// <summary>
        /// Length of one animation cycle in seconds. It sets the last keyframe time, the duration
        /// and the number of frames in the export.
        /// </summary>
        private const int TIME = 10; // 秒
        #endregion

        #region フィールド
        /// <summary>
        /// Start, stop and export all use this clock, and the export leaves it stopped.
        /// </summary>
        private AnimationClock _clock;
        #endregion

        #region コンストラクタ
        public MainWindow()
        {
            InitializeComponent();

            InitializeWindow();
        }
        #endregion

        #region private メソッド
        /// <summary>
        /// このページ独自の初期化
        /// </summary>
        private void InitializeWindow()
        {
            Rectangle rect = new Rectangle();
            rect.Width = 60;
            rect.Height = 60;
            Canvas.SetLeft(rect, 0);
            Canvas.SetTop(rect, 100);
            rect.Fill = Brushes.Blue;
            cvs1.Children.Add(rect);

            DoubleAnimationUsingKeyFrames daUKF = DaUKF();
            _clock = daUKF.CreateClock();
            rect.ApplyAnimationClock(Canvas.LeftProperty, _clock);
            // Stopping holds the animation until Start is pressed, so Left stays at its base value
            // of 0.
            _clock.Controller.Stop();

        }

        /// <summary>
        /// 一様運動のアニメーションを設定
        /// 時間 00:00:00   画像位置 X:   0
        /// 時間 00:00:02   画像位置 X: 450
        /// 時間 00:00:07   画像位置 X:  50
        /// 時間 00:00:08   画像位置 X: 200
        /// 時間 00:00:10   画像位置 X:   0
        /// </summary>
        private DoubleAnimationUsingKeyFrames DaUKF()
        {
            // Linear frames interpolate between neighbours. At 1 s Left is 225, halfway from 0 to
            // 450, and at 4.5 s it is 250, halfway from 450 to 50.
            DoubleAnimationUsingKeyFrames daUKF =
                new DoubleAnimationUsingKeyFrames();
            
            LinearDoubleKeyFrame keyFrame1 = new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0)),
                Value = 0,
            };
            LinearDoubleKeyFrame keyFrame2 = new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 2)),
                Value = 450,
            };
            LinearDoubleKeyFrame keyFrame3 = new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 7)),
                Value = 50,
            };
            LinearDoubleKeyFrame keyFrame4 = new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 8)),
                Value = 200,
            };

            // Returning to 0 at TIME lets each repeat continue from where the last cycle ended,
            // with no jump.
            LinearDoubleKeyFrame end = new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, TIME)),
                Value = 0,
            };

            daUKF.KeyFrames.Add(keyFrame1);
            daUKF.KeyFrames.Add(keyFrame2);
            daUKF.KeyFrames.Add(keyFrame3);
            daUKF.KeyFrames.Add(keyFrame4);
            daUKF.KeyFrames.Add(end);

            daUKF.BeginTime = new TimeSpan(0, 0, 0);
            daUKF.Duration = new TimeSpan(0, 0, TIME);
            daUKF.RepeatBehavior = RepeatBehavior.Forever;
            return daUKF;
        }
        #endregion



        #region イベントハンドラ
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            _clock.Controller.Begin();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _clock.Controller.Stop();
        }

        private void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            string filepath = GetAviFilePath();
            // An empty path means the dialog was cancelled, so nothing is written.
            if (0 < filepath.Length)
            {
                SaveAsAvi(filepath);
                MessageBox.Show("OK");
            }
        }
        #endregion

        /// <summary>
        /// Canvasの画面を連続で保存し、AVIファイルにする
        /// </summary>
        private void SaveAsAvi(string filepath)
        {
            // 1/48秒毎に画面を保存
            int fps = 48;
            // 48 fps for 10 s gives 480 frames at 0, 1/48, up to 479/48 s, so the last time stays
            // just under TIME.
            int frames = fps * TIME;
            IEnumerable<double> seconds = Enumerable.Range(0, frames).Select(t => (double)t / fps);

            AviManager aviManager = new AviManager(filepath, false);
            VideoStream videoStream = null;

            string tempFile = "frame.png";
            foreach (var second in seconds)
            {
                // SeekAlignedToLastTick applies the seek at once instead of at the next tick, and
                // UpdateLayout then makes sure the canvas shows the new Left before it is
                // rendered.
                _clock.Controller.SeekAlignedToLastTick(
                    TimeSpan.FromSeconds(second),
                    TimeSeekOrigin.BeginTime
                );

                cvs1.UpdateLayout();
                cvs1.SaveImage(tempFile);
                // The bitmap holds its file open until it is disposed, so it is disposed after use
                // to let the next save overwrite the same file.
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(tempFile);
                // The first frame creates the stream at this frame rate and sets the frame size.
                // Later frames are appended to it.
                if (videoStream == null)
                    videoStream = aviManager.AddVideoStream(true, fps, bitmap);
                else
                    videoStream.AddFrame(bitmap);
                bitmap.Dispose();
            }
            aviManager.Close();

            // Stopping after the seeks returns the square to its base position.
            _clock.Controller.Stop();

            File.Delete(tempFile);
        }
        private string GetAviFilePath()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "aviファイル|*.avi;*.avi";

            // Stays empty when the dialog is cancelled, which the caller checks.
            string filename = string.Empty;
            if (dialog.ShowDialog() == true)
                filename = dialog.FileName;

            return filename;
        }
    }
}
