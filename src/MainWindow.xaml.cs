/*
 * Runs a floating point-of-sale window that rests as a small icon, grows into a payment panel with
 * a genie-style animation, and shrinks back to the icon. Inside the panel, a set of page flags and
 * visibility switches decides which page shows: login, amount keypad, QR display, payment result,
 * receipts, sales or settings. SwitchTab is the hub for page changes, and it sends logged-out
 * users to the login page. A payment goes from the keypad amount to a QR request, then to two
 * dispatcher timers: one counts down to a deadline and one polls the payment status. Both timers
 * are tied to a per-request session id that StopAllTimers clears, so late responses are dropped.
 * Confirm and alert dialogs share one overlay whose callback runs only after its fade-out, and
 * keyboard input is routed by the same page flags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO;

namespace evreto
{
    /// <summary>
    /// Names the four pages reachable from the bottom navigation bar. SwitchTab maps each value to
    /// one page grid and one translate transform, and falls back to the amount page for any value
    /// it does not list.
    /// </summary>
    public enum PosTab
    {
        Payment,
        Receipt,
        Sales,
        Settings
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pointer position relative to the window, recorded when the left button goes down on the
        /// floating icon. The mouse-move handler measures against it to decide when a press becomes
        /// a drag.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Becomes true once the current press has passed the system drag threshold and DragMove
        /// has started. The button-up handler then knows not to treat the release as a click that
        /// expands the window.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// True while the window shows the 380×580 panel rather than the 96×96 icon. Expand and
        /// Collapse flip it at their start, before their animations finish. It gates keyboard
        /// handling, icon dragging and update checks.
        /// </summary>
        private bool _isExpanded = false;
        /// <summary>
        /// Stops Expand and Collapse from starting while a genie animation runs. Only the animation
        /// completion handlers clear it, so a second click during a transition is ignored.
        /// </summary>
        private bool _isAnimating = false;
        /// <summary>
        /// This flag and the next three mark overlay-style pages for Window_KeyDown. They are
        /// checked before _currentTab, because the QR and result pages do not change _currentTab.
        /// The settings flag is only written, never read, in the code shown.
        /// </summary>
        private bool _isLoginPageOpen = false;
        private bool _isSettingsPageOpen = false;
        private bool _isQrPageOpen = false;
        private bool _isPaymentSuccessPageOpen = false;
        
        // 하단 내비게이션 탭
        private PosTab _currentTab = PosTab.Payment;
        
        // 결제 금액 상태
        private long _amount = 0;
        /// <summary>
        /// Upper bound for the entered amount. AddDigit and QuickAmount both check against it, and
        /// 999,999,999 is also the largest value the nine-digit keypad limit can produce.
        /// </summary>
        private const long MAX_AMOUNT = 999999999L;
        
        // 타이머
        private DispatcherTimer _timeoutTimer;
        /// <summary>
        /// Two-second status poller for the active QR transaction. CanPerformUpdate treats an
        /// enabled poller as a payment in progress and skips update checks while it runs.
        /// </summary>
        private DispatcherTimer _pollingTimer;
        /// <summary>
        /// Transaction number of the QR currently shown. Polling ticks compare it with the number
        /// they were started for, and every path that ends a payment clears it so that leftover
        /// ticks stop.
        /// </summary>
        private string _currentTransactionNo = null;
        /// <summary>
        /// Id of the current QR request, regenerated at each payment start and set to null by
        /// StopAllTimers. Every asynchronous continuation in the QR flow compares the id it
        /// captured with this field before touching the UI.
        /// </summary>
        private string _activeQrSessionId = null;
        /// <summary>
        /// Cancellation source created for each QR request; StopAllTimers cancels it, disposes it
        /// and sets it back to null.
        /// </summary>
        private System.Threading.CancellationTokenSource _qrCts = null;

        // 커스텀 모달 상태
        private Action _modalConfirmAction = null;
        /// <summary>
        /// Action for the modal's secondary button. Alerts set it to null, and Escape invokes it
        /// only when the secondary button is visible, that is, for confirm dialogs.
        /// </summary>
        private Action _modalCancelAction = null;
        /// <summary>
        /// Cleared as soon as a close begins, not after the 150 ms fade-out. During the fade, keys
        /// therefore already go to the page underneath.
        /// </summary>
        private bool _isModalOpen = false;
        /// <summary>
        /// Top-left corner of the collapsed icon. It is recorded on reset, on expand and after
        /// collapse, and it returns the icon to the same spot when the panel was not dragged while
        /// open.
        /// </summary>
        private double _iconLeft;
        private double _iconTop;
        /// <summary>
        /// Set when the expanded panel's title bar is pressed. Collapse then puts the icon at the
        /// panel's current bottom-right corner instead of the remembered icon position, and the
        /// next Expand clears the flag.
        /// </summary>
        private bool _isWindowMovedByDrag = false;

        // 영수증/매출 조회 조건
        private string _receiptFilter = "ALL";
        /// <summary>
        /// The receipt and sales date ranges are held separately and all default to today.
        /// LoadReceiptsAsync chooses one pair depending on which tab asked for data.
        /// </summary>
        private DateTime _receiptStartDate = DateTime.Today;
        private DateTime _receiptEndDate = DateTime.Today;
        private DateTime _salesStartDate = DateTime.Today;
        private DateTime _salesEndDate = DateTime.Today;

        public MainWindow()
        {
            // Resource paths that are relative to the working directory then resolve against the
            // executable's folder. Any exception from changing the directory is swallowed, and
            // startup continues in whatever directory was current.
            try
            {
                // MSIX 패키지 / 일반 실행 환경 모두에서 리소스 경로가 정상 인식되도록 현재 작업 디렉터리를 EXE 경로로 고정
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch { }

            InitializeComponent();
            // Must come after InitializeComponent because it writes to named keypad elements. It
            // shows 0 and disables the next button before the window is first seen.
            UpdateAmountDisplay();
        }

        /// <summary>
        /// Applies stored settings and session state once the window exists, chooses the login or
        /// amount page, docks the icon at the bottom-right and starts the update timer. Pages are
        /// chosen with the instant variants, so no page transition plays while the window first
        /// appears.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Current;
            
            // 초기 설정값 반영
            this.Topmost = settings.Topmost;
            // The auto-start check mark is taken from the actual registration query rather than
            // from the saved AutoStart flag, so the menu matches what the system will do.
            UpdateTopmostMenuChecked(settings.Topmost);
            UpdateAutoStartMenuChecked(AppSettings.IsAutoStartRegistered());
            
            // 개발/운영 환경 배지 표시 업데이트
            UpdateEnvironmentBadge();
            // 상단 상점 버전 영역에 클라이언트 버전 표시
            TitleBarVersionText.Text = UpdateManager.CurrentVersionString;
            // 창 제목 앱 표시명으로 설정
            this.Title = AppEnvironment.Current.AppName;
            
            // 로그인 정보 불러오기 (아이디/비밀번호 저장 여부)
            var auth = AuthSession.Current;
            SaveIdCheckBox.IsChecked = auth.SaveId;
            AutoLoginCheckBox.IsChecked = auth.AutoLogin;
            if (!string.IsNullOrEmpty(auth.SavedLoginId))
            {
                LoginIdTextBox.Text = auth.SavedLoginId;
            }
            
            // 기본 날짜 세팅
            ReceiptStartDatePicker.SelectedDate = _receiptStartDate;
            ReceiptEndDatePicker.SelectedDate = _receiptEndDate;
            
            SalesStartDatePicker.SelectedDate = _salesStartDate;
            SalesEndDatePicker.SelectedDate = _salesEndDate;

            // A restored session skips the login page. SwitchTab still checks IsLoggedIn again and
            // would route to the login page if it were false.
            if (auth.IsLoggedIn)
            {
                ShowAmountInputPageInstant();
            }
            else
            {
                ShowLoginPageInstant();
            }

            // Positioning happens after page setup and before Activate, so the window comes to the
            // front already at its docked spot.
            ResetToBottomRight();
            
            // 시작 시 즉시 최상단으로 올라오도록 강제 Activate
            this.Activate();
            this.Focus();

            // 자동 업데이트 주기적 체크 타이머 시작
            StartAutoUpdateTimer();
        }

        /// <summary>
        /// Places the window 60 px in from the work area's right edge and 100 px above its bottom,
        /// using the window's current size. For example, a 96×96 window on a 1920×1040 work area
        /// gets Left 1764 and Top 844. The stored icon coordinates are updated too, so a later
        /// Expand and Collapse come back here.
        /// </summary>
        private void ResetToBottomRight()
        {
            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.Width - 60;
            this.Top = workArea.Bottom - this.Height - 100;
            _iconLeft = this.Left;
            _iconTop = this.Top;
        }

        // 창 확장
        public void Expand()
        {
            // Grows the icon into the payment panel. It stores the icon corner, computes a panel
            // position that keeps the icon's bottom-right corner fixed and clamps it inside the
            // work area. It then resizes the window at once and plays a 320 ms scale-and-skew
            // animation from the bottom-right, while the form fades in. The amount is cleared at
            // the start of each expansion.
            if (_isExpanded || _isAnimating) return;
            _isAnimating = true;
            _isExpanded = true;
            _isWindowMovedByDrag = false;

            // 결제 금액 초기화
            _amount = 0;
            UpdateAmountDisplay();

            // 아이콘 좌표 보관
            _iconLeft = this.Left;
            _iconTop = this.Top;

            // 확장 창 위치 계산 (아이콘 우하단 고정)
            double expandedLeft = _iconLeft + this.Width - 380;
            // Anchors the panel's bottom-right corner to the icon's. With the 96×96 icon at Left
            // 1000 and Top 600, the panel gets Left 1000+96-380 = 716 and Top 600+96-580 = 116.
            double expandedTop = _iconTop + this.Height - 580;

            // 화면 작업 영역 보정
            Rect workArea = SystemParameters.WorkArea;
            // Keeps a 20 px margin on every side. On a 1920-wide work area, Left is capped at
            // 1920-380-20 = 1520, so an icon hugging the right edge still opens a fully visible
            // panel.
            expandedLeft = Math.Max(workArea.Left + 20, Math.Min(expandedLeft, workArea.Right - 380 - 20));
            expandedTop = Math.Max(workArea.Top + 20, Math.Min(expandedTop, workArea.Bottom - 580 - 20));

            this.Left = expandedLeft;
            this.Top = expandedTop;
            this.Width = 380;
            this.Height = 580;

            // The container is kept 20 px smaller than the window in each direction, just as the
            // 64 px icon container sits inside the 96 px icon window after Collapse.
            MainContainer.Width = 360;
            MainContainer.Height = 560;
            MainContainer.CornerRadius = new CornerRadius(16);
            MainContainer.RenderTransformOrigin = new Point(1.0, 1.0); // 우하단 slot 스케일링

            // 지니 확장 애니메이션 (Genie Expand)
            var expandScaleX = new DoubleAnimationUsingKeyFrames();
            // Both scale tracks jump to 0.08 at time zero, so the panel first appears as a speck
            // at its bottom-right origin. X grows slowly to 0.38 by 130 ms while Y is already at
            // 0.88 by 150 ms, giving a tall, narrow stretch. Both then overshoot slightly with
            // BackEase and settle at 1.0 at 320 ms.
            expandScaleX.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.08, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            expandScaleX.KeyFrames.Add(new EasingDoubleKeyFrame(0.38, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            expandScaleX.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)), new BackEase { Amplitude = 0.22, EasingMode = EasingMode.EaseOut }));

            var expandScaleY = new DoubleAnimationUsingKeyFrames();
            expandScaleY.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.08, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            expandScaleY.KeyFrames.Add(new EasingDoubleKeyFrame(0.88, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            expandScaleY.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)), new BackEase { Amplitude = 0.18, EasingMode = EasingMode.EaseOut }));

            var expandSkew = new DoubleAnimationUsingKeyFrames();
            // The horizontal skew starts at 10°, swings past zero to -3° by 180 ms and settles at
            // 0° at 320 ms, which gives the bending part of the genie effect.
            expandSkew.KeyFrames.Add(new DiscreteDoubleKeyFrame(10.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            expandSkew.KeyFrames.Add(new EasingDoubleKeyFrame(-3.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            expandSkew.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)), new SineEase { EasingMode = EasingMode.EaseOut }));

            // 페이지 전환: 아이콘 숨기고 결제 폼 보임
            FloatingButtonView.Visibility = Visibility.Collapsed;
            PaymentFormView.Visibility = Visibility.Visible;

            // The form fades from 0.2 rather than 0, so the content is faintly visible from the
            // first frame while the scale animation is still small.
            var fadeInForm = new DoubleAnimation(0.2, 1.0, new Duration(TimeSpan.FromMilliseconds(180)));
            
            // 애니메이션 완료 후 스케일 보정 (흔적 방지)
            expandScaleY.Completed += (s, e) => {
                // Passing null removes each animation so that the local values set just below take
                // effect. Without this, the properties would keep reporting each animation's held
                // final value.
                GenieScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                GenieScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                GenieSkew.BeginAnimation(SkewTransform.AngleXProperty, null);
                PaymentFormView.BeginAnimation(OpacityProperty, null);
                GenieScale.ScaleX = 1.0;
                GenieScale.ScaleY = 1.0;
                GenieSkew.AngleX = 0;
                PaymentFormView.Opacity = 1.0;
                // The animation lock opens only here, so a click during the 320 ms expansion
                // cannot start a collapse. The update check is fired from here because
                // CanPerformUpdate requires the expanded state, which is now reached.
                _isAnimating = false;
                _ = CheckAutoUpdateAsync();
            };

            // Cleanup hangs on the Y track because it ends at the same 320 ms as the X and skew
            // tracks, while the opacity fade has already finished at 180 ms.
            GenieScale.BeginAnimation(ScaleTransform.ScaleXProperty, expandScaleX);
            GenieScale.BeginAnimation(ScaleTransform.ScaleYProperty, expandScaleY);
            GenieSkew.BeginAnimation(SkewTransform.AngleXProperty, expandSkew);
            PaymentFormView.BeginAnimation(OpacityProperty, fadeInForm);
        }

        // 창 축소
        public void Collapse()
        {
            // Reverse of Expand: it squeezes the panel toward its bottom-right corner over 270 ms.
            // Its completion handler swaps back to the icon view, resets to the amount page,
            // shrinks the window to 96×96 at the computed spot and plays an icon bounce.
            // _isExpanded is cleared at once, while the window keeps its panel size until the
            // animation completes.
            if (!_isExpanded || _isAnimating) return;
            _isAnimating = true;
            _isExpanded = false;

            // 축소될 최종 위치 계산
            double targetLeft = _isWindowMovedByDrag ? this.Left + this.Width - 96 : _iconLeft;
            // If the panel was dragged, the icon lands at the panel's bottom-right corner. For a
            // 380×580 panel at Left 716 and Top 116, that is 716+380-96 = 1000 and 116+580-96 =
            // 600. Otherwise the position saved by Expand is reused.
            double targetTop = _isWindowMovedByDrag ? this.Top + this.Height - 96 : _iconTop;

            // 화면 경계대역 보정
            Rect workArea = SystemParameters.WorkArea;
            // The icon keeps a 10 px margin from the work-area edges, half the panel's margin. On
            // a 1920-wide work area, the icon's Left is capped at 1920-96-10 = 1814.
            targetLeft = Math.Max(workArea.Left + 10, Math.Min(targetLeft, workArea.Right - 96 - 10));
            targetTop = Math.Max(workArea.Top + 10, Math.Min(targetTop, workArea.Bottom - 96 - 10));
            
            MainContainer.RenderTransformOrigin = new Point(1.0, 1.0); // 창이 닫혀도 우하단을 기준으로 작아지게

            // 지니 축소 애니메이션 (단계별 복귀)
            var collapseScaleX = new DoubleAnimationUsingKeyFrames();
            // These key frames have no time-zero entry, so each track starts from the property's
            // current value, which Expand's cleanup left at scale 1.0 and skew 0°. X narrows
            // first, to 0.35 by 120 ms, then both axes reach 0.04 together at 270 ms.
            collapseScaleX.KeyFrames.Add(new EasingDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120)), new QuadraticEase { EasingMode = EasingMode.EaseIn })); // 수축
            collapseScaleX.KeyFrames.Add(new EasingDoubleKeyFrame(0.04, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(270)), new CubicEase { EasingMode = EasingMode.EaseIn })); // 좁은 선으로 압축

            var collapseScaleY = new DoubleAnimationUsingKeyFrames();
            // Y holds near full height, 0.92 at 100 ms, while X is already narrowing, which gives
            // the thin-column look before everything flattens.
            collapseScaleY.KeyFrames.Add(new EasingDoubleKeyFrame(0.92, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100)), new SineEase { EasingMode = EasingMode.EaseIn })); // 살짝 유지 후
            collapseScaleY.KeyFrames.Add(new EasingDoubleKeyFrame(0.04, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(270)), new CubicEase { EasingMode = EasingMode.EaseIn })); // 납작하게

            var collapseSkew = new DoubleAnimationUsingKeyFrames();
            collapseSkew.KeyFrames.Add(new EasingDoubleKeyFrame(-9.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            collapseSkew.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(270)), new SineEase { EasingMode = EasingMode.EaseOut }));

            // The fade runs for the full 270 ms, so the form is fully transparent by the time the
            // window snaps to icon size.
            var fadeOutForm = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(270))) 
            { 
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } 
            };

            // Shared by the icon's X and Y scale: it starts at 0.2, overshoots to 1.22 at 140 ms
            // and bounces back to 1.0 at 260 ms.
            var iconBounceAnim = new DoubleAnimationUsingKeyFrames();
            iconBounceAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            iconBounceAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)), new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut }));
            iconBounceAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)), new BounceEase { Bounces = 1, Bounciness = 2.0 }));

            // 애니메이션 완료 후 처리
            iconBounceAnim.Completed += (s, e) => {
                // Removes the bounce animation and pins the local scale at 1.0, so later icon
                // interactions start from a clean transform.
                IconBounceScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                IconBounceScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                IconBounceScale.ScaleX = 1.0;
                IconBounceScale.ScaleY = 1.0;
            };

            collapseScaleY.Completed += (s, e) => {
                GenieScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                GenieScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                GenieSkew.BeginAnimation(SkewTransform.AngleXProperty, null);
                PaymentFormView.BeginAnimation(OpacityProperty, null);
                FloatingButtonView.BeginAnimation(OpacityProperty, null);
                
                // The form is left hidden and transparent, so the next Expand's fade from 0.2
                // starts from an invisible form.
                PaymentFormView.Opacity = 0.0;
                PaymentFormView.Visibility = Visibility.Collapsed;
                
                FloatingButtonView.Opacity = 1.0;
                FloatingButtonView.Visibility = Visibility.Visible;
                
                // Returning to the amount page here means the next expansion opens on the keypad,
                // or on the login page if the session has ended, because SwitchTab checks login
                // first. The SwitchTab call also stops any QR timers and clears the amount.
                ShowAmountInputPageInstant();

                // 창 크기 및 좌표 복원
                this.Left = targetLeft;
                this.Top = targetTop;
                // Position and size change only after the shrink animation, so the panel animates
                // in place and the window jumps to icon size while the content is at 4% scale.
                this.Width = 96;
                this.Height = 96;

                MainContainer.Width = 64;
                MainContainer.Height = 64;
                MainContainer.CornerRadius = new CornerRadius(32);
                // The origin goes back to the centre so that the bounce scales the round icon
                // around its middle.
                MainContainer.RenderTransformOrigin = new Point(0.5, 0.5);

                GenieScale.ScaleX = 1.0;
                GenieScale.ScaleY = 1.0;
                GenieSkew.AngleX = 0;

                // The final clamped spot becomes the remembered icon position for the next Expand.
                _iconLeft = this.Left;
                _iconTop = this.Top;

                IconBounceScale.BeginAnimation(ScaleTransform.ScaleXProperty, iconBounceAnim);
                IconBounceScale.BeginAnimation(ScaleTransform.ScaleYProperty, iconBounceAnim);

                // The lock is released when the bounce starts, not when it finishes, so an Expand
                // can begin while the icon is still bouncing.
                _isAnimating = false;
            };

            // Cleanup waits for the Y track, which ends at 270 ms together with the X and skew
            // tracks.
            GenieScale.BeginAnimation(ScaleTransform.ScaleXProperty, collapseScaleX);
            GenieScale.BeginAnimation(ScaleTransform.ScaleYProperty, collapseScaleY);
            GenieSkew.BeginAnimation(SkewTransform.AngleXProperty, collapseSkew);
            PaymentFormView.BeginAnimation(OpacityProperty, fadeOutForm);
        }

        // 창 드래그 이동
        private void FloatingButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press, move and release handlers on the icon tell a click from a drag. The press
            // records the start point, the move starts DragMove once the pointer passes the system
            // drag distance, and the release expands only if no drag started. All three do nothing
            // while the panel is expanded, where the title bar handles moving.
            if (_isExpanded) return; // 확장 상태에선 결제 폼 드래그 방지
            _startPoint = e.GetPosition(this);
            _isDragging = false;
        }

        private void FloatingButton_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isExpanded) return;
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                Point currentPos = e.GetPosition(this);
                Vector diff = _startPoint - currentPos;
                // A drag begins when the movement on either axis exceeds the platform's minimum
                // drag distance for that axis. Smaller jitter during a click still counts as a
                // click.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _isDragging = true;
                    try
                    {
                        // DragMove moves the window with the mouse until the button is released.
                        // It throws InvalidOperationException if the left button is no longer
                        // down, and the empty catch absorbs that.
                        DragMove();
                    }
                    catch { }
                }
            }
        }

        private void FloatingButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isExpanded) return;
            
            // Only a press that never crossed the drag threshold expands the panel, so moving the
            // icon does not open it.
            if (!_isDragging)
            {
                // 드래그 아닌 일반 클릭 시 확장
                Expand();
            }
            // Reset here as well as on press, so the next press starts with no drag recorded.
            _isDragging = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    // The flag is set before DragMove, so even a press that ends without moving
                    // makes Collapse place the icon at the panel's corner.
                    _isWindowMovedByDrag = true;
                    DragMove();
                }
                catch { }
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Collapse();
        }

        // ==============================================================
        //  화면/탭 전환 및 페이지 내비게이션 (POS 핵심 컨트롤러)
        // ==============================================================
        public void SwitchTab(PosTab tab, bool animated = true)
        {
            // Central page switch for the four tabs. It redirects to the login page when logged
            // out, stops QR work, updates the page flags, the title bar and the navigation styles,
            // starts the tab's data load, then shows the tab's page either with a 180 ms
            // fade-and-slide or instantly.
            if (!AuthSession.Current.IsLoggedIn)
            {
                ShowLoginPage();
                return;
            }

            // 진행 중인 타이머 및 결제 폴링 일체 중단
            StopAllTimers();

            // Stopping timers just above abandons the QR session before anything else changes, so
            // a pending QR request, countdown or poll cannot pull the window back to the QR or
            // result page.
            _currentTab = tab;
            _isLoginPageOpen = false;
            _isQrPageOpen = false;
            _isPaymentSuccessPageOpen = false;
            // Only the settings tab marks the settings page as open; the login, QR and result
            // flags are always cleared on a tab switch.
            _isSettingsPageOpen = (tab == PosTab.Settings);

            // UI 공통 부속물 표시 갱신
            MainBottomNavBar.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Visible;
            // When logged in, the bottom bar offers settings, so the title-bar settings button is
            // hidden and the logout button is shown instead.
            SettingsButton.Visibility = Visibility.Collapsed;

            // 상단 좌측 타이틀 표시 갱신
            TitleBarLeftLogin.Visibility = Visibility.Collapsed;
            TitleBarLeftLogo.Visibility = Visibility.Visible;
            TitleBarLeftBack.Visibility = Visibility.Collapsed;
            TitleBarLeftQr.Visibility = Visibility.Collapsed;

            switch (tab)
            {
                case PosTab.Payment:
                    TitleBarLogoText.Text = "결제 금액 입력";
                    // Choosing the payment tab always clears the amount, which is also how
                    // SuccessNewPayment and Collapse return to an empty keypad.
                    _amount = 0;
                    UpdateAmountDisplay();
                    break;
                case PosTab.Receipt:
                    TitleBarLogoText.Text = "영수증 내역";
                    // The receipt and sales tabs use the same loader and differ only in which date
                    // range it reads. The task is not awaited, so the page switch continues while
                    // the loading overlay covers it.
                    _ = LoadReceiptsWithLoadingAsync(fromSales: false); // 탭 전환 시 로딩 오버레이 표시
                    break;
                case PosTab.Sales:
                    TitleBarLogoText.Text = "매출 관리";
                    _ = LoadReceiptsWithLoadingAsync(fromSales: true); // 탭 전환 시 로딩 오버레이 표시
                    break;
                case PosTab.Settings:
                    TitleBarLogoText.Text = "환경설정";
                    // Settings fields are filled synchronously from the session, with no server
                    // call.
                    LoadSettingsData();
                    break;
            }

            // 하단 내비바 스타일 업데이트
            UpdateBottomNavStyles(tab);

            // 페이지 전환 애니메이션/가시성 처리
            Grid targetPage;
            // Selects the grid and translate transform to animate. The default case sends any
            // unlisted tab value to the amount page.
            TranslateTransform targetTranslate;

            switch (tab)
            {
                case PosTab.Payment:
                    targetPage = AmountInputPage;
                    targetTranslate = AmountPageTranslate;
                    break;
                case PosTab.Receipt:
                    targetPage = ReceiptPage;
                    targetTranslate = ReceiptPageTranslate;
                    break;
                case PosTab.Sales:
                    targetPage = SalesPage;
                    targetTranslate = SalesPageTranslate;
                    break;
                case PosTab.Settings:
                    targetPage = SettingsPage;
                    targetTranslate = SettingsPageTranslate;
                    break;
                default:
                    targetPage = AmountInputPage;
                    targetTranslate = AmountPageTranslate;
                    break;
            }

            if (animated)
            {
                // The target page fades from 0 and slides horizontally from 25 px to 0 over 180
                // ms. Starting a new opacity animation on the target also replaces any held
                // animation on it, such as the fade-out the QR transition leaves on the amount
                // page.
                var dur = new Duration(TimeSpan.FromMilliseconds(180));
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
                var slideUp = new DoubleAnimation(25.0, 0.0, dur) { EasingFunction = ease };

                // The login, QR and result pages are hidden immediately without any fade, and the
                // other tab pages are hidden only when they are not the target.
                LoginPage.Visibility = Visibility.Collapsed;
                QrDisplayPage.Visibility = Visibility.Collapsed;
                PaymentSuccessPage.Visibility = Visibility.Collapsed;

                if (AmountInputPage != targetPage) AmountInputPage.Visibility = Visibility.Collapsed;
                if (ReceiptPage != targetPage) ReceiptPage.Visibility = Visibility.Collapsed;
                if (SalesPage != targetPage) SalesPage.Visibility = Visibility.Collapsed;
                if (SettingsPage != targetPage) SettingsPage.Visibility = Visibility.Collapsed;

                targetPage.Visibility = Visibility.Visible;
                targetPage.BeginAnimation(OpacityProperty, fadeIn);
                targetTranslate.BeginAnimation(TranslateTransform.XProperty, slideUp);
            }
            else
            {
                LoginPage.Visibility = Visibility.Collapsed;
                QrDisplayPage.Visibility = Visibility.Collapsed;
                PaymentSuccessPage.Visibility = Visibility.Collapsed;

                AmountInputPage.Visibility = tab == PosTab.Payment ? Visibility.Visible : Visibility.Collapsed;
                // The amount page's opacity animation is cleared before its opacity is set.
                // ShowQrDisplayPage fades it to 0 with a held animation that would otherwise mask
                // this local value.
                AmountInputPage.BeginAnimation(OpacityProperty, null);
                AmountInputPage.Opacity = tab == PosTab.Payment ? 1.0 : 0.0;
                // Each page's slide offset is reset to 0, so a page shown instantly does not keep
                // a position left over from an interrupted animation.
                AmountPageTranslate.X = 0;

                ReceiptPage.Visibility = tab == PosTab.Receipt ? Visibility.Visible : Visibility.Collapsed;
                ReceiptPage.Opacity = tab == PosTab.Receipt ? 1.0 : 0.0;
                ReceiptPageTranslate.X = 0;

                SalesPage.Visibility = tab == PosTab.Sales ? Visibility.Visible : Visibility.Collapsed;
                SalesPage.Opacity = tab == PosTab.Sales ? 1.0 : 0.0;
                SalesPageTranslate.X = 0;

                SettingsPage.Visibility = tab == PosTab.Settings ? Visibility.Visible : Visibility.Collapsed;
                SettingsPage.Opacity = tab == PosTab.Settings ? 1.0 : 0.0;
                SettingsPageTranslate.X = 0;
            }
        }

        /// <summary>
        /// Builds new active and inactive brushes from their hex strings on each call and applies
        /// them to the labels and icons of all four tabs. The active label also gets a heavier
        /// weight. The settings icon is coloured through Fill, while the other three icons use
        /// Stroke, and each icon path is null-checked before use.
        /// </summary>
        private void UpdateBottomNavStyles(PosTab activeTab)
        {
            var activeBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#314B9F"));
            var inactiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

            NavTextPayment.Foreground = activeTab == PosTab.Payment ? activeBrush : inactiveBrush;
            NavTextPayment.FontWeight = activeTab == PosTab.Payment ? FontWeights.SemiBold : FontWeights.Medium;

            NavTextReceipt.Foreground = activeTab == PosTab.Receipt ? activeBrush : inactiveBrush;
            NavTextReceipt.FontWeight = activeTab == PosTab.Receipt ? FontWeights.SemiBold : FontWeights.Medium;

            NavTextSales.Foreground = activeTab == PosTab.Sales ? activeBrush : inactiveBrush;
            NavTextSales.FontWeight = activeTab == PosTab.Sales ? FontWeights.SemiBold : FontWeights.Medium;

            NavTextSettings.Foreground = activeTab == PosTab.Settings ? activeBrush : inactiveBrush;
            NavTextSettings.FontWeight = activeTab == PosTab.Settings ? FontWeights.SemiBold : FontWeights.Medium;

            if (NavIconPaymentPath != null) NavIconPaymentPath.Stroke = activeTab == PosTab.Payment ? activeBrush : inactiveBrush;
            if (NavIconReceiptPath != null) NavIconReceiptPath.Stroke = activeTab == PosTab.Receipt ? activeBrush : inactiveBrush;
            if (NavIconSalesPath != null) NavIconSalesPath.Stroke = activeTab == PosTab.Sales ? activeBrush : inactiveBrush;
            if (NavIconSettingsPath != null) NavIconSettingsPath.Fill = activeTab == PosTab.Settings ? activeBrush : inactiveBrush;
        }

        private void LoadSettingsData()
        {
            var auth = AuthSession.Current;
            var settings = AppSettings.Current;

            // When logged in, MID and TID show server values or a placeholder label. The merchant
            // name falls back to the user name and then to a fixed label, the same chain the
            // result page uses.
            if (auth.IsLoggedIn)
            {
                SettingsInfoText.Text = "로그인 계정으로 조회된 가맹점 연동 정보입니다.";
                MidTextBox.Text = !string.IsNullOrEmpty(auth.MID) ? auth.MID : "(서버 자동 할당)";
                TidTextBox.Text = !string.IsNullOrEmpty(auth.TID) ? auth.TID : "(서버 자동 할당)";
                MerchantNameTextBox.Text = !string.IsNullOrEmpty(auth.MerchantName) ? auth.MerchantName : (!string.IsNullOrEmpty(auth.UserName) ? auth.UserName : "ZENVODOR 가맹점");
            }
            else
            {
                SettingsInfoText.Text = "로그인 시 서버로부터 MID/TID 정보가 자동 조회됩니다.";
                MidTextBox.Text = "로그인 후 자동 조회";
                TidTextBox.Text = "로그인 후 자동 조회";
                MerchantNameTextBox.Text = "로그인 후 자동 조회";
            }

            TopmostCheckBox.IsChecked = settings.Topmost;
            // The auto-start box reflects the real registration query rather than
            // AppSettings.Current.AutoStart.
            AutoStartCheckBox.IsChecked = AppSettings.IsAutoStartRegistered();
        }

        /// <summary>
        /// Thin wrappers that choose the animated or instant form of SwitchTab. The instant payment
        /// form runs at load and after collapse, when no page transition should play.
        /// </summary>
        public void ShowAmountInputPage()
        {
            SwitchTab(PosTab.Payment, true);
        }

        public void ShowAmountInputPageInstant()
        {
            SwitchTab(PosTab.Payment, false);
        }

        public void ShowSettingsPage()
        {
            SwitchTab(PosTab.Settings, true);
        }

        /// <summary>
        /// Switches to the QR page without going through SwitchTab, so _currentTab stays on Payment
        /// and only _isQrPageOpen marks the state. It must run before the QR request returns,
        /// because StartQrPaymentProcessAsync drops the result when that flag is false.
        /// </summary>
        public void ShowQrDisplayPage(long amount)
        {
            _isQrPageOpen = true;
            _isPaymentSuccessPageOpen = false;
            _isLoginPageOpen = false;
            _isSettingsPageOpen = false;
            MainBottomNavBar.Visibility = Visibility.Collapsed;

            // N0 adds group separators and no decimals; in a culture that groups with commas,
            // 15000 shows as 15,000.
            QrAmountTextBlock.Text = $"{amount:N0}";
            QrLoadingOverlay.Visibility = Visibility.Visible;
            // The previous image is cleared and the loading overlay covers the QR area until a new
            // image is decoded.
            QrCodeImage.Source = null;

            // 3분 타임아웃 초기화
            _remainingSeconds = 180;
            // The countdown display is preset to the full 180 s here. StartTimeoutTimer sets it
            // again once the QR image arrives, so the real countdown starts only after the image
            // is visible.
            TimeoutTextBlock.Text = "03:00";
            TimeoutProgressBar.Value = 180;

            TitleBarLeftLogin.Visibility = Visibility.Collapsed;
            TitleBarLeftLogo.Visibility = Visibility.Collapsed;
            TitleBarLeftBack.Visibility = Visibility.Collapsed;
            TitleBarLeftQr.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Collapsed;
            SettingsButton.Visibility = Visibility.Collapsed;

            // QR 표시 전용 전환 애니메이션
            var dur = new Duration(TimeSpan.FromMilliseconds(200));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeOut = new DoubleAnimation(1.0, 0.0, dur) { EasingFunction = ease };
            var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
            var slideUp = new DoubleAnimation(35.0, 0.0, dur) { EasingFunction = ease };

            // Only the amount page is faded out, since the QR flow starts there. When that fade
            // completes, every other page is hidden too, whether or not it was visible.
            fadeOut.Completed += (s, e) => {
                LoginPage.Visibility = Visibility.Collapsed;
                AmountInputPage.Visibility = Visibility.Collapsed;
                ReceiptPage.Visibility = Visibility.Collapsed;
                SalesPage.Visibility = Visibility.Collapsed;
                SettingsPage.Visibility = Visibility.Collapsed;
                PaymentSuccessPage.Visibility = Visibility.Collapsed;
            };

            AmountInputPage.BeginAnimation(OpacityProperty, fadeOut);
            // The QR page becomes visible before its fade begins, so it overlaps the fading amount
            // page and slides in from 35 px over 200 ms.
            QrDisplayPage.Visibility = Visibility.Visible;
            QrDisplayPage.BeginAnimation(OpacityProperty, fadeIn);
            QrPageTranslate.BeginAnimation(TranslateTransform.XProperty, slideUp);
        }

        /// <summary>
        /// Shows the approval result after a successful poll. It fills the merchant details from
        /// the session and the payment details from the arguments, hides navigation and the logout
        /// button, then fades the result page in over 220 ms.
        /// </summary>
        public void ShowPaymentSuccessPage(string approvalNo, string brand, long amount, string transactionNo, string paidAt)
        {
            _isPaymentSuccessPageOpen = true;
            _isQrPageOpen = false;
            _isLoginPageOpen = false;
            _isSettingsPageOpen = false;
            MainBottomNavBar.Visibility = Visibility.Collapsed;

            var auth = AuthSession.Current;
            SuccessMerchantName.Text = !string.IsNullOrEmpty(auth.MerchantName) ? auth.MerchantName : (!string.IsNullOrEmpty(auth.UserName) ? auth.UserName : "ZENVODOR 가맹점");
            SuccessMerchantNo.Text = !string.IsNullOrEmpty(auth.MID) ? auth.MID : "-";
            // When the server gives no approval time, local time is shown in year-month-day
            // hour:minute:second form.
            SuccessPaidAt.Text = paidAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SuccessApprovalNo.Text = approvalNo;
            SuccessPaymentBrand.Text = brand;
            SuccessAmountText.Text = $"{amount:N0} 원";

            TitleBarLeftLogin.Visibility = Visibility.Collapsed;
            TitleBarLeftLogo.Visibility = Visibility.Visible;
            TitleBarLogoText.Text = "결제 완료";
            TitleBarLeftBack.Visibility = Visibility.Collapsed;
            TitleBarLeftQr.Visibility = Visibility.Collapsed;
            LogoutButton.Visibility = Visibility.Collapsed;
            SettingsButton.Visibility = Visibility.Collapsed;
            // The page is made visible before the fade-in starts, so it overlaps the outgoing QR
            // page during the transition.
            PaymentSuccessPage.Visibility = Visibility.Visible;

            // 결제 성공 전용 전환 애니메이션
            var dur = new Duration(TimeSpan.FromMilliseconds(220));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeOut = new DoubleAnimation(1.0, 0.0, dur) { EasingFunction = ease };
            var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
            var slideUp = new DoubleAnimation(35.0, 0.0, dur) { EasingFunction = ease };

            fadeOut.Completed += (s, e) => {
                LoginPage.Visibility = Visibility.Collapsed;
                AmountInputPage.Visibility = Visibility.Collapsed;
                ReceiptPage.Visibility = Visibility.Collapsed;
                SalesPage.Visibility = Visibility.Collapsed;
                SettingsPage.Visibility = Visibility.Collapsed;
                QrDisplayPage.Visibility = Visibility.Collapsed;
            };

            // Only when arriving straight from the QR page does the outgoing page animate, fading
            // out and sliding 35 px the opposite way. Its completion then hides the remaining
            // pages.
            if (QrDisplayPage.Visibility == Visibility.Visible)
            {
                // QR 화면에서 직접 성공으로 전환 시
                QrDisplayPage.BeginAnimation(OpacityProperty, fadeOut);
                QrPageTranslate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0.0, -35.0, dur) { EasingFunction = ease });
            }

            PaymentSuccessPage.BeginAnimation(OpacityProperty, fadeIn);
            SuccessPageTranslate.BeginAnimation(TranslateTransform.XProperty, slideUp);
        }

        private void SuccessNewPayment_Click(object sender, RoutedEventArgs e)
        {
            // SwitchTab would also stop the timers and clear the amount. Doing it here first also
            // clears the transaction number, which SwitchTab does not touch.
            StopAllTimers();
            _currentTransactionNo = null;
            _amount = 0;
            UpdateAmountDisplay();
            SwitchTab(PosTab.Payment, true);
        }

        private void SuccessViewReceipt_Click(object sender, RoutedEventArgs e)
        {
            // Opens the receipt tab, which reloads the list from the server with the loading
            // overlay.
            SwitchTab(PosTab.Receipt, true);
        }

        /// <summary>
        /// Animated login page: it stops QR timers, hides navigation and every other page at once,
        /// then fades the login page in while sliding it 35 px. Focus goes to the id box when it is
        /// empty, otherwise to the password box, so a saved id only needs a password. Unlike the
        /// instant form, it leaves the modal overlay as it is.
        /// </summary>
        public void ShowLoginPage()
        {
            StopAllTimers();
            _isLoginPageOpen = true;
            _isPaymentSuccessPageOpen = false;
            _isSettingsPageOpen = false;
            _isQrPageOpen = false;
            MainBottomNavBar.Visibility = Visibility.Collapsed;
            TitleBarLeftLogin.Visibility = Visibility.Visible;
            TitleBarLeftLogo.Visibility = Visibility.Collapsed;
            TitleBarLeftBack.Visibility = Visibility.Collapsed;
            TitleBarLeftQr.Visibility = Visibility.Collapsed;
            LogoutButton.Visibility = Visibility.Collapsed;
            SettingsButton.Visibility = Visibility.Collapsed;

            var dur = new Duration(TimeSpan.FromMilliseconds(200));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
            var slideUp = new DoubleAnimation(35.0, 0.0, dur) { EasingFunction = ease };

            AmountInputPage.Visibility = Visibility.Collapsed;
            ReceiptPage.Visibility = Visibility.Collapsed;
            SalesPage.Visibility = Visibility.Collapsed;
            SettingsPage.Visibility = Visibility.Collapsed;
            QrDisplayPage.Visibility = Visibility.Collapsed;
            PaymentSuccessPage.Visibility = Visibility.Collapsed;

            LoginPage.Visibility = Visibility.Visible;
            LoginPage.BeginAnimation(OpacityProperty, fadeIn);
            LoginPageTranslate.BeginAnimation(TranslateTransform.XProperty, slideUp);
            
            if (string.IsNullOrEmpty(LoginIdTextBox.Text)) LoginIdTextBox.Focus();
            else LoginPasswordBox.Focus();
        }

        /// <summary>
        /// Instant login page, used at load. Besides skipping the animation, it force-closes any
        /// open modal so that no dialog remains over the login form.
        /// </summary>
        public void ShowLoginPageInstant()
        {
            StopAllTimers();
            _isLoginPageOpen = true;
            _isPaymentSuccessPageOpen = false;
            _isSettingsPageOpen = false;
            _isQrPageOpen = false;
            MainBottomNavBar.Visibility = Visibility.Collapsed;
            TitleBarLeftLogin.Visibility = Visibility.Visible;
            TitleBarLeftLogo.Visibility = Visibility.Collapsed;
            TitleBarLeftBack.Visibility = Visibility.Collapsed;
            TitleBarLeftQr.Visibility = Visibility.Collapsed;
            LogoutButton.Visibility = Visibility.Collapsed;
            SettingsButton.Visibility = Visibility.Collapsed;

            LoginPage.Visibility = Visibility.Visible;
            LoginPage.Opacity = 1.0;
            LoginPageTranslate.X = 0;

            AmountInputPage.Visibility = Visibility.Collapsed;
            ReceiptPage.Visibility = Visibility.Collapsed;
            SalesPage.Visibility = Visibility.Collapsed;
            SettingsPage.Visibility = Visibility.Collapsed;
            QrDisplayPage.Visibility = Visibility.Collapsed;
            PaymentSuccessPage.Visibility = Visibility.Collapsed;

            // 커스텀 모달 열려있으면 초기화 (강제 종료)
            CloseCustomDialogInstant();

            if (string.IsNullOrEmpty(LoginIdTextBox.Text)) LoginIdTextBox.Focus();
            else LoginPasswordBox.Focus();
        }

        /// <summary>
        /// All four navigation buttons use the animated switch; SwitchTab itself redirects to the
        /// login page if the session has ended.
        /// </summary>
        private void NavBtnPayment_Click(object sender, RoutedEventArgs e) => SwitchTab(PosTab.Payment, true);
        private void NavBtnReceipt_Click(object sender, RoutedEventArgs e) => SwitchTab(PosTab.Receipt, true);
        private void NavBtnSales_Click(object sender, RoutedEventArgs e) => SwitchTab(PosTab.Sales, true);
        private void NavBtnSettings_Click(object sender, RoutedEventArgs e) => SwitchTab(PosTab.Settings, true);

        // ==============================================================
        //  실시간 서버 내역 조회 / 렌더링 연동
        // ==============================================================
        private async Task LoadReceiptsAsync(bool fromSales = false)
        {
            // Loads receipts for one date range into the shared store, then redraws both the
            // receipt list and the sales summary from it. Nothing happens without a login and a
            // MID.
            var auth = AuthSession.Current;
            if (!auth.IsLoggedIn || string.IsNullOrEmpty(auth.MID)) return;

            DateTime sDate = fromSales ? _salesStartDate : _receiptStartDate;
            DateTime eDate = fromSales ? _salesEndDate : _receiptEndDate;

            // Dates are sent as year-month-day strings, with the end date taken as it is, for
            // example 2-digit month and day padding such as 07 and 09.
            string startStr = sDate.ToString("yyyy-MM-dd");
            string endStr = eDate.ToString("yyyy-MM-dd");

            try
            {
                // If the call throws, the store is left as it is, and the views below are redrawn
                // from whatever it already held.
                var records = await ZenvodorApiClient.GetReceiptsAsync(auth.MID, auth.TID, startStr, endStr);
                ReceiptStore.Current.SetRecords(records);
            }
            catch (Exception)
            {
            }

            // Both views are refreshed whichever tab asked, because they read the same store.
            UpdateReceiptListView();
            UpdateSalesStatistics();
        }

        /// <summary>
        /// Filters the stored records by the selected radio tag. SALE and REFUND keep the matching
        /// records through FindAll, and any other tag, including the initial ALL, shows the full
        /// list. The empty-state view appears when the filtered list has no entries.
        /// </summary>
        private void UpdateReceiptListView()
        {
            var allRecords = ReceiptStore.Current.Records;
            List<PaymentRecord> displayRecords;

            switch (_receiptFilter)
            {
                case "SALE":
                    displayRecords = allRecords.FindAll(r => r.IsSaleReceipt);
                    break;
                case "REFUND":
                    displayRecords = allRecords.FindAll(r => r.IsRefundReceipt);
                    break;
                default:
                    displayRecords = allRecords;
                    break;
            }

            ReceiptItemsControl.ItemsSource = displayRecords;
            ReceiptEmptyView.Visibility = displayRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ReceiptRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The tag string becomes the filter. The null check covers the handler firing before
            // ReceiptItemsControl exists, for example when a radio starts checked while the XAML
            // is still loading.
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                _receiptFilter = tag;
                if (ReceiptItemsControl != null) UpdateReceiptListView();
            }
        }

        private void ReceiptDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A picker is copied only when it has a value, so clearing a picker keeps the
            // previously chosen date.
            if (ReceiptStartDatePicker != null && ReceiptStartDatePicker.SelectedDate.HasValue)
                _receiptStartDate = ReceiptStartDatePicker.SelectedDate.Value;
            if (ReceiptEndDatePicker != null && ReceiptEndDatePicker.SelectedDate.HasValue)
                _receiptEndDate = ReceiptEndDatePicker.SelectedDate.Value;
        }

        /// <summary>
        /// Runs the fetch and a minimum delay side by side, so the overlay stays at least
        /// minDelayMs. A 120 ms fetch keeps the overlay for 500 ms, while a 2 s fetch keeps it for
        /// about 2 s.
        /// </summary>
        private async Task LoadReceiptsWithLoadingAsync(bool fromSales, int minDelayMs = 500)
        {
            ShowLoading();
            try
            {
                var fetchTask = LoadReceiptsAsync(fromSales);
                var delayTask = Task.Delay(minDelayMs);
                await Task.WhenAll(fetchTask, delayTask);
            }
            finally
            {
                // The overlay is hidden even if the load throws, so the window never stays behind
                // the spinner.
                HideLoading();
            }
        }

        private async void ReceiptDateSearch_Click(object sender, RoutedEventArgs e)
        {
            // Called with null arguments just to copy the current picker dates into the fields
            // before querying.
            ReceiptDate_Changed(null, null);
            await LoadReceiptsWithLoadingAsync(false);
        }

        private async void ReceiptRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadReceiptsWithLoadingAsync(false);
        }

        /// <summary>
        /// Acts only on a double click (ClickCount of 2 or more). The record is taken from the
        /// clicked element's DataContext. Refundable records get a confirm dialog with a refund
        /// button, and all others get a details-only alert.
        /// </summary>
        private void ReceiptItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount >= 2)
            {
                if (sender is FrameworkElement element && element.DataContext is PaymentRecord record)
                {
                    var auth = AuthSession.Current;
                    if (record.IsRefundable)
                    {
                        ShowCustomConfirmDialog(
                            "영수증 상세", 
                            $"거래번호: {record.TransactionNo}\n승인번호: {record.ApprovalNo}\n결제금액: {record.FormattedAmount}\n결제수단: {record.PaymentBrand}\n결제일시: {record.FormattedDate}\n상태: {record.StatusBadgeText}",
                            "결제 환불", "닫기", "🧾", "#EFF6FF", "#DC2626",
                            onConfirm: () => 
                            {
                                // Card and cash-receipt records are refused here, before any
                                // second confirmation is shown.
                                if (record.IsCardOrCashReceipt)
                                {
                                    ShowCustomAlertDialog("환불 불가 안내", "이 프로그램에서는 카드결제 및 현금영수증 환불은 지원되지 않습니다.", "확인", "ℹ️", "#EFF6FF", "#314B9F");
                                    return;
                                }
                                
                                // Opening a new dialog inside a dialog callback works because the
                                // primary button runs its action only after the first dialog's
                                // fade-out has finished.
                                ShowCustomConfirmDialog(
                                    "결제 환불 확인",
                                    $"선택한 결제건을 정말로 환불(취소)하시겠습니까?\n\n결제수단: {record.PaymentBrand}\n거래번호: {record.TransactionNo}\n환불금액: {record.FormattedAmount}",
                                    "환불 진행", "취소", "⚠️", "#FEF2F2", "#DC2626",
                                    onConfirm: async () => 
                                    {
                                        // This async lambda runs as an async void action. It shows
                                        // the overlay, sends the cancellation, reloads the receipt
                                        // list, then shows the success alert, in that order.
                                        try
                                        {
                                            ShowLoading();
                                            await ZenvodorApiClient.CancelPaymentAsync(auth.MID, auth.TID, record.TransactionNo, null, "고객 요청 환불");
                                            await LoadReceiptsWithLoadingAsync(false);
                                            ShowCustomAlertDialog("환불 완료", $"성공적으로 환불 처리되었습니다.\n\n원거래번호: {record.TransactionNo}\n환불금액: {record.FormattedAmount}", "확인", "✅", "#DCFCE7", "#314B9F");
                                        }
                                        catch (Exception ex)
                                        {
                                            // The failure report is not awaited; the user then
                                            // sees the exception message in an alert.
                                            ZenvodorApiClient.ReportExceptionAsync(ex, "CancelPayment", "ERROR");
                                            ShowCustomAlertDialog("환불 실패", $"환불 처리 중 오류가 발생했습니다.\n\n({ex.Message})", "확인", "⚠️", "#FEF2F2", "#DC2626");
                                        }
                                        finally
                                        {
                                            // Hides the overlay on every path, including failures,
                                            // where the reload never ran to hide it.
                                            HideLoading();
                                        }
                                    }
                                );
                            }
                        );
                    }
                    else
                    {
                        ShowCustomAlertDialog("영수증 상세", $"거래번호: {record.TransactionNo}\n승인번호: {record.ApprovalNo}\n결제금액: {record.FormattedAmount}\n결제수단: {record.PaymentBrand}\n결제일시: {record.FormattedDate}\n상태: {record.StatusBadgeText}", "확인", "🧾", "#EFF6FF", "#314B9F");
                    }
                }
            }
        }

        /// <summary>
        /// Computes the sales summary from the stored records. Records that are neither sales nor
        /// refunds are skipped, and Math.Abs makes the sign of the stored amount irrelevant. For
        /// example, two sales of 10,000 and 5,000 and one refund of -5,000 give sales 15,000,
        /// refunds 5,000, net 10,000, and 3 records in total.
        /// </summary>
        private void UpdateSalesStatistics()
        {
            var records = ReceiptStore.Current.Records;
            
            // 기간 라벨 갱신
            if (_salesStartDate.Date == _salesEndDate.Date)
            {
                // A single-day range that is today gets a short label; any other single day or
                // range shows its dates.
                SalesPeriodLabel.Text = _salesStartDate.Date == DateTime.Today 
                    ? "오늘 총 순매출액" 
                    : $"{_salesStartDate:yyyy-MM-dd} 총 순매출액";
            }
            else
            {
                SalesPeriodLabel.Text = $"{_salesStartDate:yyyy-MM-dd} ~ {_salesEndDate:yyyy-MM-dd} 총 순매출액";
            }

            long totalSales = 0;
            long totalRefunds = 0;
            int saleCount = 0;
            int refundCount = 0;

            foreach (var r in records)
            {
                // The refund test comes first, so a record flagged as both a refund and a sale is
                // counted only as a refund.
                if (r.IsRefundReceipt)
                {
                    totalRefunds += Math.Abs(r.Amount);
                    refundCount++;
                }
                else if (r.IsSaleReceipt)
                {
                    totalSales += Math.Abs(r.Amount);
                    saleCount++;
                }
            }

            // Net sales can go negative when refunds in the range exceed sales.
            long netSales = totalSales - totalRefunds;

            SalesTotalAmountText.Text = $"{netSales:N0} 원";
            SalesSuccessCountText.Text = $"{saleCount}건 ({totalSales:N0}원)";
            SalesCancelCountText.Text = $"{refundCount}건 (-{totalRefunds:N0}원)";
            SalesNetCountText.Text = $"{saleCount + refundCount}건";

            // QR is the only payment share shown, so it reads 100% and a full bar whenever there
            // are any sales, and an empty bar otherwise.
            SalesQrAmountText.Text = $"{totalSales:N0} 원 (100%)";
            SalesQrProgress.Value = totalSales > 0 ? 100 : 0;
        }

        /// <summary>
        /// Same copying rule as the receipt dates: only pickers with a value update the sales
        /// range.
        /// </summary>
        private void SalesDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SalesStartDatePicker != null && SalesStartDatePicker.SelectedDate.HasValue)
                _salesStartDate = SalesStartDatePicker.SelectedDate.Value;
            if (SalesEndDatePicker != null && SalesEndDatePicker.SelectedDate.HasValue)
                _salesEndDate = SalesEndDatePicker.SelectedDate.Value;
        }

        private async void SalesDateSearch_Click(object sender, RoutedEventArgs e)
        {
            // Syncs the picker dates first, then reloads with the sales range.
            SalesDate_Changed(null, null);
            await LoadReceiptsWithLoadingAsync(fromSales: true);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Both back and cancel go to the keypad when logged in, otherwise to the login page.
            if (AuthSession.Current.IsLoggedIn)
                SwitchTab(PosTab.Payment, true);
            else
                ShowLoginPage();
        }

        private void CancelSettings_Click(object sender, RoutedEventArgs e)
        {
            if (AuthSession.Current.IsLoggedIn)
                SwitchTab(PosTab.Payment, true);
            else
                ShowLoginPage();
        }

        /// <summary>
        /// Logs in with the entered id and password, then takes the MID from the response and the
        /// TID from the first allowed POS. It also opens a POS session whose failure does not block
        /// login. Finally it stores everything in AuthSession and moves to the keypad.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string id = LoginIdTextBox.Text.Trim();
            string pw = LoginPasswordBox.Password;

            LoginErrorTextBlock.Visibility = Visibility.Collapsed;

            // Both fields must be filled in; the password is not trimmed, but the id is.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw))
            {
                LoginErrorTextBlock.Text = "아이디와 비밀번호를 모두 입력해 주세요.";
                LoginErrorTextBlock.Visibility = Visibility.Visible;
                return;
            }

            // The disabled button blocks a second click while the request runs, and the Enter key
            // handler checks the same state.
            LoginButton.IsEnabled = false;
            LoginButton.Content = "로그인 중...";

            try
            {
                // 1. 운영 서버 실계정 로그인
                var loginResp = await ZenvodorApiClient.LoginUserAsync(id, pw);

                bool saveId = SaveIdCheckBox.IsChecked ?? false;
                bool autoLogin = AutoLoginCheckBox.IsChecked ?? false;

                // 서버가 내려준 MID, TID만 사용 (없으면 비워 두어 결제 전 MID/TID 확인에 걸리게 함)
                string mid = loginResp.MerchantNo ?? string.Empty;
                string tid = string.Empty;
                // POS id 1 is used when the response lists no allowed POS, and the TID then stays
                // empty, so payments stop at the MID/TID check.
                long selectedPosId = 1;

                if (loginResp.AllowedPos != null && loginResp.AllowedPos.Length > 0)
                {
                    // Only the first allowed POS is used. Its TerminalId is preferred, and Id is
                    // the fallback when TerminalId is empty.
                    var primaryPos = loginResp.AllowedPos[0];
                    selectedPosId = primaryPos.PosId;
                    if (!string.IsNullOrEmpty(primaryPos.TerminalId))
                    {
                        tid = primaryPos.TerminalId;
                    }
                    else if (!string.IsNullOrEmpty(primaryPos.Id))
                    {
                        tid = primaryPos.Id;
                    }
                }

                // 1-3. POS 세션 토큰 로그인 (실계정 POS 세션 토큰 인증)
                string sessionToken = "SESSION_TOKEN_ACTIVE";
                // The session call reuses the same credentials plus the chosen POS id. If it
                // fails, or returns an empty token, login continues with the initial literal
                // token.
                try 
                {
                    var posSession = await ZenvodorApiClient.CreateAccountSessionAsync(id, pw, selectedPosId);
                    if (!string.IsNullOrEmpty(posSession.SessionToken))
                    {
                        sessionToken = posSession.SessionToken;
                    }
                }
                catch (Exception) 
                {
                    // POS 세션 발급 실패 시 기본 토큰 유지
                }

                // Missing response fields fall back as follows: user name to the login id, role to
                // ADMIN, merchant name to an empty string.
                AuthSession.Current.SetLoggedIn(
                    loginId: id,
                    userName: loginResp.UserName ?? id,
                    role: loginResp.Role ?? "ADMIN",
                    mid: mid,
                    tid: tid,
                    merchantName: loginResp.MerchantName ?? "",
                    token: sessionToken,
                    saveId: saveId,
                    autoLogin: autoLogin
                );
                
                // The password box is cleared, receipts start loading in the background, and the
                // keypad page opens without waiting for them.
                LoginPasswordBox.Password = string.Empty;
                _ = LoadReceiptsAsync(false);
                ShowAmountInputPage();
            }
            catch (Exception ex)
            {
                // Any failure from the login call lands here with its message, and the finally
                // block below re-enables the button.
                LoginErrorTextBlock.Text = ex.Message ?? "로그인에 실패했습니다. 아이디와 비밀번호를 확인해 주세요.";
                LoginErrorTextBlock.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs after both success and failure, so the button always returns to its normal
                // label.
                LoginButton.IsEnabled = true;
                LoginButton.Content = "로그인";
            }
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the confirm action ends the session. It also clears the amount and animates to
            // the login page, while cancelling leaves everything as it was.
            ShowCustomConfirmDialog(
                "로그아웃",
                "로그아웃 하시겠습니까?\n로그아웃 후 로그인 화면으로 이동합니다.",
                "로그아웃", "취소", "🚪", "#EFF6FF", "#314B9F",
                onConfirm: () => 
                {
                    AuthSession.Current.Logout();
                    _amount = 0;
                    UpdateAmountDisplay();
                    ShowLoginPage();
                }
            );
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Current;
            // An unset checkbox counts as topmost on and auto-start off. The auto-start
            // registration is applied at once, before Save, and whether or not Save succeeds.
            settings.Topmost = TopmostCheckBox.IsChecked ?? true;
            
            bool wantAutoStart = AutoStartCheckBox.IsChecked ?? false;
            settings.AutoStart = wantAutoStart;
            AppSettings.SetAutoStart(wantAutoStart);
            UpdateAutoStartMenuChecked(wantAutoStart);

            // The topmost change takes effect on the window only after a successful save. The
            // success alert then returns to the keypad or the login page.
            if (settings.Save())
            {
                this.Topmost = settings.Topmost;
                UpdateTopmostMenuChecked(settings.Topmost);

                ShowCustomAlertDialog("설정 저장 완료", "환경설정이 안전하게 저장되었습니다.", "확인", "✅", "#DCFCE7", "#314B9F", 
                    onOk: () => 
                    {
                        if (AuthSession.Current.IsLoggedIn)
                            SwitchTab(PosTab.Payment, true);
                        else
                            ShowLoginPage();
                    });
            }
            else
            {
                ShowCustomAlertDialog("저장 실패", "설정을 저장하는 도중 오류가 발생했습니다.\n잠시 후 다시 시도해 주세요.", "확인", "⚠️", "#FEF2F2", "#DC2626");
            }
        }

        // ==============================================================
        //  결제 금액 키패드 액션 핸들러
        // ==============================================================
        private void UpdateAmountDisplay()
        {
            // The next button is enabled only for a positive amount, which is also the condition
            // NextButton_Click and the Enter key check.
            AmountTextBlock.Text = $"{_amount:N0}";
            NextButton.IsEnabled = _amount > 0;
        }

        private void KeypadNumber_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the digit as text, and the same AddDigit path serves both
            // on-screen and keyboard input.
            if (sender is Button btn && btn.Tag != null)
            {
                string digitStr = btn.Tag.ToString();
                AddDigit(digitStr);
            }
        }

        /// <summary>
        /// Appends one digit while the amount has fewer than nine digits. At zero the digit
        /// replaces the value, so 0 pressed at 0 stays 0 and leading zeros cannot build up. For
        /// example, 12345678 plus 9 gives 123456789, and further digits are then ignored.
        /// </summary>
        private void AddDigit(string digit)
        {
            string currentStr = _amount.ToString();
            if (currentStr.Length >= 9 && _amount > 0) return; // 최대 9자리까지만 입력
            
            long nextVal;
            string nextStr = _amount == 0 ? digit : (currentStr + digit);
            if (long.TryParse(nextStr, out nextVal) && nextVal <= MAX_AMOUNT)
            {
                _amount = nextVal;
                UpdateAmountDisplay();
            }
        }

        private void KeypadClear_Click(object sender, RoutedEventArgs e)
        {
            _amount = 0;
            UpdateAmountDisplay();
        }

        /// <summary>
        /// Drops the last digit, so 1234 becomes 123, and a single digit becomes 0.
        /// </summary>
        private void KeypadBackspace_Click(object sender, RoutedEventArgs e)
        {
            string currentStr = _amount.ToString();
            if (currentStr.Length <= 1)
            {
                _amount = 0;
            }
            else
            {
                string shortened = currentStr.Substring(0, currentStr.Length - 1);
                _amount = long.TryParse(shortened, out var val) ? val : 0;
            }
            UpdateAmountDisplay();
        }

        /// <summary>
        /// Adds the button's Tag amount and clamps at the maximum. For example, 999,990,000 plus
        /// 50,000 becomes 999,999,999 instead of overflowing the limit.
        /// </summary>
        private void QuickAmount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null && long.TryParse(btn.Tag.ToString(), out var adder))
            {
                long next = _amount + adder;
                if (next <= MAX_AMOUNT)
                {
                    _amount = next;
                }
                else
                {
                    _amount = MAX_AMOUNT;
                }
                UpdateAmountDisplay();
            }
        }

        // ==============================================================
        //  결제 진행 및 QR 결제 로직
        // ==============================================================
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // The Enter key path reaches here too, so the zero check is repeated even though the
            // button is disabled at zero.
            if (_amount <= 0) return;

            var auth = AuthSession.Current;
            // 서버 연결에 필요한 필수정보가 없을 때는 다시 로그인 후 진행
            if (string.IsNullOrWhiteSpace(auth.MID) || string.IsNullOrWhiteSpace(auth.TID))
            {
                // Uses the system message box rather than the custom modal. Answering No leaves
                // the amount page unchanged.
                if (MessageBox.Show("로그인 계정에 연결된 가맹점 정보(MID/TID)가 없습니다.\n\n다시 로그인하시겠습니까?",
                    "로그인 필요", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    ShowLoginPage();
                }
                return;
            }

            await StartQrPaymentProcessAsync(_amount);
        }

        /// <summary>
        /// Starts one QR payment. It ends earlier work, issues a fresh session id, shows the QR
        /// page, then requests a QR code. On success it shows the image and starts the countdown
        /// and polling; on failure it reports the error and offers a return to the keypad. A result
        /// that arrives after the session changed or the QR page closed is dropped.
        /// </summary>
        private async Task StartQrPaymentProcessAsync(long amount)
        {

            StopAllTimers(); // 기존 세션 및 결제 폴링 중단
            _currentTransactionNo = null; // 새 QR 요청 직전 이전 거래번호 초기화

            // 새로운 결제 세션 발급 (이후 결과 처리의 유일한 기준)
            var sessionId = Guid.NewGuid().ToString("N");
            // The N format gives 32 hex digits without hyphens. Only equality with this field
            // matters to the checks that follow.
            _activeQrSessionId = sessionId;
            _qrCts = new System.Threading.CancellationTokenSource();

            // The page appears before the request is sent, so the loading overlay is visible and
            // the cancel button is usable while waiting.
            ShowQrDisplayPage(amount);

            var auth = AuthSession.Current;
            try
            {
                // 실시간 운영 서버 QR 발급 API 요청
                var result = await ZenvodorApiClient.CreateQrPaymentAsync(auth.MID, auth.TID, amount);

                // 사용자가 요청 중 [취소] 버튼을 눌러 새로운 세션이 발급되었거나
                // QR 결제 페이지를 닫았다면, 이 구 요청의 결과는 폐기 (화면 복귀/강제 전환 방지)
                if (_activeQrSessionId != sessionId || !_isQrPageOpen)
                {
                    return;
                }

                // Either SUCCESS or OK, in any letter case, counts as success; anything else,
                // including a null result, goes to the failure path.
                if (result != null && (string.Equals(result.Status, "SUCCESS", StringComparison.OrdinalIgnoreCase) || string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase)))
                {
                    if (result.Data != null && !string.IsNullOrEmpty(result.Data.QrCode))
                    {
                        _currentTransactionNo = result.Data.TransactionNo;
                        // The QR payload is turned into an image; if no image comes back, the
                        // exception below sends the flow into the common catch.
                        var qrImageSource = QrCodeHelper.LoadQrImage(result.Data.QrCode);
                        if (qrImageSource != null)
                        {
                            QrCodeImage.Source = qrImageSource;
                            QrLoadingOverlay.Visibility = Visibility.Collapsed;
                            
                            // Timers start only after the image is shown, so the three minutes are
                            // counted from when the customer can scan.
                            StartTimeoutTimer(sessionId);
                            StartPollingPaymentStatus(sessionId, _currentTransactionNo);
                            return;
                        }
                        else
                        {
                            // These throws route every bad-response case into the single catch
                            // below, which handles reporting and navigation.
                            throw new Exception("QR 이미지 생성에 실패했습니다.");
                        }
                    }
                    else
                    {
                        throw new Exception(result?.Message ?? "QR 코드 응답 데이터가 올바르지 않습니다.");
                    }
                }
                else
                {
                    throw new Exception(result?.Message ?? "QR 코드 응답 데이터가 올바르지 않습니다.");
                }
            }
            catch (Exception ex)
            {
                // A failure from a request that was already cancelled or replaced is ignored, so
                // it cannot show an alert over a newer page.
                if (_activeQrSessionId != sessionId)
                {
                    return; // 이미 취소되어 다른 페이지로 전환됨
                }
                ZenvodorApiClient.ReportExceptionAsync(ex, "CreateQrPayment", "ERROR");
                // Clears the timers and the transaction before the alert, so nothing keeps polling
                // while the alert is open.
                StopAllTimers();
                _currentTransactionNo = null;
                ShowCustomAlertDialog("결제 요청 실패", $"QR 생성에 실패했습니다.\n({ex.Message})", "확인", "⚠️", "#FEF2F2", "#DC2626",
                    onOk: () => SwitchTab(PosTab.Payment, true)
                );
            }
        }

        /// <summary>
        /// Whole seconds last shown on the countdown; ticks compare against it to update the text
        /// and bar only when the value changes.
        /// </summary>
        private int _remainingSeconds = 180;
        /// <summary>
        /// The deadline is kept in UTC, so the remaining time is unaffected by time-zone or
        /// daylight-saving shifts in the local clock.
        /// </summary>
        private DateTime _qrDeadline = DateTime.UtcNow; // QR 3분 남은 시간

        /// <summary>
        /// Counts down to a fixed deadline rather than subtracting one per tick. It ticks every 250
        /// ms, derives the remaining whole seconds from the deadline, and at zero stops everything
        /// and offers a return to the keypad. A tick that finds the session changed or the QR page
        /// closed stops its timer.
        /// </summary>
        private void StartTimeoutTimer(string sessionId, int durationSeconds = 180)
        {
            _timeoutTimer?.Stop();
            _timeoutTimer = null;

            _remainingSeconds = durationSeconds;
            _qrDeadline = DateTime.UtcNow.AddSeconds(durationSeconds);

            TimeoutProgressBar.Maximum = durationSeconds;
            TimeoutProgressBar.Value = durationSeconds;
            // Minutes and seconds are each padded to two digits: 180 shows as 03:00 and 75 shows
            // as 01:15.
            TimeoutTextBlock.Text = $"{(durationSeconds / 60):D2}:{(durationSeconds % 60):D2}";

            // Interval을 짧게 잡고 실제 남은 시간(마감 시각 기준)으로 갱신
            _timeoutTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _timeoutTimer.Tick += (s, e) =>
            {
                if (_activeQrSessionId != sessionId || !_isQrPageOpen)
                {
                    _timeoutTimer?.Stop();
                    return;
                }

                var remaining = _qrDeadline - DateTime.UtcNow;
                // Rounding up keeps the display at the higher second until that second is fully
                // used: 179.2 s left shows 03:00, and 178.9 s shows 02:59.
                int newRemaining = (int)Math.Max(0, Math.Ceiling(remaining.TotalSeconds));

                if (newRemaining != _remainingSeconds)
                {
                    _remainingSeconds = newRemaining;
                    int min = _remainingSeconds / 60;
                    int sec = _remainingSeconds % 60;
                    TimeoutTextBlock.Text = $"{min:D2}:{sec:D2}";
                    TimeoutProgressBar.Value = _remainingSeconds;
                }

                // Expiry is judged on the exact remaining time. StopAllTimers also nulls the
                // session id, so any tick already queued stops at the guard above.
                if (remaining.TotalSeconds <= 0)
                {
                    StopAllTimers();
                    _currentTransactionNo = null;
                    ShowCustomAlertDialog("결제 시간 만료", "결제 유효 시간(3분)이 만료되었습니다.\n처음부터 다시 시도해 주세요.", "확인", "⏱️", "#FEF2F2", "#DC2626",
                        onOk: () => SwitchTab(PosTab.Payment, true));
                }
            };
            _timeoutTimer.Start();
        }

        /// <summary>
        /// Polls the payment status every two seconds for one transaction and reacts to success,
        /// expiry or failure. Any other state, or a failed request, just waits for the next tick.
        /// Without a transaction number, no polling starts and only the countdown runs.
        /// </summary>
        private void StartPollingPaymentStatus(string sessionId, string activeTxn)
        {
            _pollingTimer?.Stop();
            if (string.IsNullOrEmpty(activeTxn))
            {
                return;
            }

            // The session is captured once, so every poll for this transaction uses the MID and
            // TID that were current when polling started.
            var session = AuthSession.Current;
            _pollingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2) // 2초 간격 폴링
            };
            
            // The tick handler is async and the timer keeps ticking during the await, so a slow
            // server can have several requests in flight. The checks after the await, together
            // with clearing _currentTransactionNo on any final state, make sure only the first
            // final response acts.
            _pollingTimer.Tick += async (s, e) =>
            {
                // 세션이 변경되었거나, 결제 창이 닫혔거나, 다른 거래번호로 바뀌었다면 폴링 즉시 중단
                if (_activeQrSessionId != sessionId || _currentTransactionNo != activeTxn || !_isQrPageOpen)
                {
                    _pollingTimer?.Stop();
                    return;
                }

                try
                {
                    // If the call throws, the catch below keeps the timer running, so the next
                    // tick retries.
                    var statusResponse = await ZenvodorApiClient.CheckQrStatusAsync(session.MID, session.TID, activeTxn);
                    
                    // 서버 응답을 수신하는 사이에 세션이 또 다시 변경될 수 있으므로 추가 검증 (Race Condition 방지)
                    if (_activeQrSessionId != sessionId || _currentTransactionNo != activeTxn || !_isQrPageOpen)
                    {
                        return;
                    }

                    // 응답 교차검증 (다른 거래번호 응답은 폐기)
                    if (!string.IsNullOrEmpty(statusResponse.TransactionNo) && !string.Equals(statusResponse.TransactionNo, activeTxn, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // State and status are trimmed and upper-cased before comparison. A missing
                    // state, or P, PENDING, WAITING, INIT or PROGRESS, counts as pending. Success
                    // then needs a non-pending state that is a success word, or an approval
                    // number. For example, state X with an approval number succeeds, while an
                    // empty state with an approval number keeps polling.
                    string state = statusResponse.State?.Trim().ToUpperInvariant();
                    string statusCode = statusResponse.Status?.Trim().ToUpperInvariant();

                    // 대기 상태 판별
                    bool isPending = string.IsNullOrEmpty(state) || 
                                     state == "P" || state == "PENDING" || state == "WAITING" || state == "INIT" || state == "PROGRESS";

                    // 결제 성공 판정조건:
                    // (A) state == "C" 또는 "COMPLETED" 또는 "SUCCESS" 또는 "APPROVED"
                    // (B) approval 객체가 존재하고 승인번호(approvalNo)가 비어있지 않음
                    if (!isPending && (state == "C" || state == "COMPLETED" || state == "SUCCESS" || state == "APPROVED" || 
                        (statusResponse.Approval != null && !string.IsNullOrWhiteSpace(statusResponse.Approval.ApprovalNo))))
                    {
                        StopAllTimers(); // 결제 성공 즉시 모든 타이머/폴링 해제 (2초 추가 폴링 방지)
                        _currentTransactionNo = null; // 결제 완료 직후 활성 거래번호 초기화 (다른 거래번호 응답 백그라운드 잔류 및 오염 방지)
                        // The approval number comes from Approval, then ApprovalInfo, and
                        // otherwise AP followed by the current minutes and seconds. The payment
                        // brand and the paid-at time fall back in the same order to a fixed label
                        // and to local time.
                        string approvalNo = statusResponse.Approval?.ApprovalNo ?? statusResponse.ApprovalInfo?.ApprovalNo ?? $"AP{DateTime.Now:mmss}";
                        string payBrand = statusResponse.Approval?.PaymentBrandName ?? statusResponse.Approval?.PaymentBrand ?? statusResponse.ApprovalInfo?.PaymentBrandName ?? "ZENVODOR QR 결제";
                        string paidAt = statusResponse.Approval?.ApprovalTime ?? statusResponse.ApprovalInfo?.ApprovalTime ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // 영수증 내역 갱신
                        _ = LoadReceiptsAsync(false);

                        // 화면 전환
                        ShowPaymentSuccessPage(approvalNo, payBrand, _amount, activeTxn, paidAt);
                    }
                    else if (state == "E" || state == "EXPIRED")
                    {
                        // Expiry reported by the server is handled the same way as the local
                        // countdown running out.
                        StopAllTimers();
                        _currentTransactionNo = null;
                        ShowCustomAlertDialog("결제 시간 만료", "결제 유효 시간(3분)이 만료되었습니다.\n처음부터 다시 시도해 주세요.", "확인", "⏱️", "#FEF2F2", "#DC2626",
                            onOk: () => SwitchTab(PosTab.Payment, true));
                    }
                    else if (state == "F" || state == "FAILED" || state == "USER_CANCEL" || state == "CANCEL" || state == "CANCELED" || state == "REFUNDED" || statusCode == "FAILED")
                    {
                        // Failure, customer cancel and refund states, or a FAILED status code, end
                        // the payment. Any state not matched by these branches keeps polling until
                        // the local countdown expires.
                        StopAllTimers();
                        _currentTransactionNo = null;
                        ShowCustomAlertDialog("결제 결과", $"결제가 취소 또는 실패되었습니다.\n({statusResponse.Message ?? "고객 취소 또는 승인 실패"})", "확인", "⚠️", "#FEF2F2", "#DC2626",
                            onOk: () => SwitchTab(PosTab.Payment, true));
                    }
                }
                catch (Exception)
                {
                    // 조회 실패 시 다음 주기(2초 후)에 다시 시도
                }
            };
            _pollingTimer.Start();
        }

        /// <summary>
        /// Escape on the QR page also comes here. The second button only closes the dialog, so the
        /// countdown and polling keep running while the question is open.
        /// </summary>
        private void CancelPayment_Click(object sender, RoutedEventArgs e)
        {
            ShowCustomConfirmDialog(
                "결제 취소", 
                "진행 중인 QR 결제를 취소하시겠습니까?\n취소 후 금액 입력 화면으로 돌아갑니다.",
                "결제 취소", "계속 결제", "🛑", "#FEF2F2", "#DC2626",
                onConfirm: () => 
                {
                    StopAllTimers();
                    _currentTransactionNo = null;
                    SwitchTab(PosTab.Payment, true);
                }
            );
        }

        /// <summary>
        /// Ends all QR payment work. It first nulls the session id so that every pending
        /// continuation fails its check, then cancels and disposes the token source, then stops
        /// both timers and drops them. Every step is null-safe, so calling it repeatedly or with
        /// nothing running does no harm.
        /// </summary>
        private void StopAllTimers()
        {
            // 1) 세션 무효화 (늦게 도착한 서버 응답 폐기 플래그)
            _activeQrSessionId = null;

            // 2) 네트워크 취소 토큰 해제 및 WPF 타이머 중단
            try
            {
                _qrCts?.Cancel();
                _qrCts?.Dispose();
            }
            catch { }
            // Nulled outside the try, so a failing Cancel or Dispose still leaves no stale source
            // behind.
            _qrCts = null;

            // The timers are dropped after stopping, so the null checks in CanPerformUpdate and
            // the restart paths see no timer at all.
            _timeoutTimer?.Stop();
            _timeoutTimer = null;
            _pollingTimer?.Stop();
            _pollingTimer = null;
        }

        /// <summary>
        /// Shows the full-window loading overlay at once and restarts the spinner from 0°, with one
        /// full turn every 850 ms.
        /// </summary>
        public void ShowLoading()
        {
            LoadingBackdropOverlay.Visibility = Visibility.Visible;
            LoadingBackdropOverlay.Opacity = 1.0; // 페이드 없이 즉시 표시
            
            // 스피너 회전 애니메이션을 즉시 새롭게 스타트하여 정지잔상 제거
            var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(850)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            // After the spinner starts, an empty Dispatcher.Invoke at Render priority lets the
            // dispatcher process work queued at that priority before returning, so the overlay can
            // be drawn before the caller continues.
            LoadingSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);

            // 오버레이 표시(Render) 및 스피너 애니메이션이 GUI 메시지 큐에 렌더링된 완전 동기점 확보
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }

        /// <summary>
        /// Clearing the rotation animation stops the spinner, so it does not keep running behind a
        /// collapsed overlay.
        /// </summary>
        public void HideLoading()
        {
            LoadingSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            LoadingBackdropOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the shared modal in two-button mode. Both callbacks go into the shared slots,
        /// which a later dialog overwrites. The icon, colours and texts come from the arguments,
        /// and the dialog fades in while scaling from 0.92 to 1.0 over 160 ms.
        /// </summary>
        public void ShowCustomConfirmDialog(
            string title, 
            string message, 
            string confirmBtnText, 
            string cancelBtnText, 
            string icon, 
            string iconBgColor, 
            string confirmBtnColor, 
            Action onConfirm, 
            Action onCancel = null)
        {
            // Only one dialog exists at a time. Opening another before this one is answered
            // replaces these actions, and the earlier callbacks never run.
            _modalConfirmAction = onConfirm;
            _modalCancelAction = onCancel;
            _isModalOpen = true;

            ModalTitleText.Text = title;
            ModalMessageText.Text = message;

            // 아이콘 체크표시 분기 처리
            if (icon == "✅" || icon == "✔" || icon == "CHECK")
            {
                ModalIconText.Visibility = Visibility.Collapsed;
                ModalCheckPath.Visibility = Visibility.Visible;
            }
            else
            {
                ModalCheckPath.Visibility = Visibility.Collapsed;
                ModalIconText.Visibility = Visibility.Visible;
                ModalIconText.Text = icon;
            }

            // Colour arguments are hex strings parsed by ColorConverter; a string it cannot parse
            // throws and the dialog is not shown.
            ModalIconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconBgColor));

            ModalPrimaryButton.Content = confirmBtnText;
            ModalPrimaryButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(confirmBtnColor));
            ModalSecondaryButton.Content = cancelBtnText;

            // confirm/cancel은 항상 2버튼 모드
            ModalSecondaryButton.Visibility = Visibility.Visible;
            // Secondary button on the left column, primary on the right, with a 10 px gap column
            // between two equal star columns.
            Grid.SetColumn(ModalSecondaryButton, 0);
            Grid.SetColumnSpan(ModalSecondaryButton, 1);
            
            ModalPrimaryButton.Visibility = Visibility.Visible;
            Grid.SetColumn(ModalPrimaryButton, 2);
            Grid.SetColumnSpan(ModalPrimaryButton, 1);

            ModalBtnCol0.Width = new GridLength(1, GridUnitType.Star);
            ModalBtnColGap.Width = new GridLength(10);
            ModalBtnCol2.Width = new GridLength(1, GridUnitType.Star);

            ModalDialogOverlay.Visibility = Visibility.Visible;

            // 애니메이션: 페이드 인 & 스케일 업
            var dur = new Duration(TimeSpan.FromMilliseconds(160));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
            // One animation instance drives both axes; after it completes, the local scale values
            // are set to 1.0.
            var scaleUp = new DoubleAnimation(0.92, 1.0, dur) { EasingFunction = ease };
            
            // 애니메이션 완료 후 변환 해제 (스케일 잔상 방지)
            scaleUp.Completed += (s, e) => {
                ModalScale.ScaleX = 1.0;
                ModalScale.ScaleY = 1.0;
            };

            ModalDialogOverlay.BeginAnimation(OpacityProperty, fadeIn);
            ModalScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            ModalScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
        }

        /// <summary>
        /// Single-button version of the shared modal. The OK callback goes into the confirm slot
        /// and the cancel slot is emptied, so both Enter and Escape run onOk.
        /// </summary>
        public void ShowCustomAlertDialog(
            string title, 
            string message, 
            string btnText, 
            string icon, 
            string iconBgColor, 
            string btnColor, 
            Action onOk = null)
        {
            _modalConfirmAction = onOk;
            _modalCancelAction = null;
            _isModalOpen = true;

            ModalTitleText.Text = title;
            ModalMessageText.Text = message;

            // 아이콘 체크표시 분기 처리
            if (icon == "✅" || icon == "✔" || icon == "CHECK")
            {
                ModalIconText.Visibility = Visibility.Collapsed;
                ModalCheckPath.Visibility = Visibility.Visible;
            }
            else
            {
                ModalCheckPath.Visibility = Visibility.Collapsed;
                ModalIconText.Visibility = Visibility.Visible;
                ModalIconText.Text = icon;
            }

            ModalIconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconBgColor));

            ModalPrimaryButton.Content = btnText;
            ModalPrimaryButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(btnColor));

            // 1버튼(alert) 레이아웃 모드
            ModalSecondaryButton.Visibility = Visibility.Collapsed;
            ModalPrimaryButton.Visibility = Visibility.Visible;
            // The primary button spans all three columns, and the gap and right columns are set to
            // zero width, so it fills the row.
            Grid.SetColumn(ModalPrimaryButton, 0);
            Grid.SetColumnSpan(ModalPrimaryButton, 3);

            ModalBtnCol0.Width = new GridLength(1, GridUnitType.Star);
            ModalBtnColGap.Width = new GridLength(0);
            ModalBtnCol2.Width = new GridLength(0);

            ModalDialogOverlay.Visibility = Visibility.Visible;

            // 애니메이션: 페이드 인 & 스케일 업
            var dur = new Duration(TimeSpan.FromMilliseconds(160));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeIn = new DoubleAnimation(0.0, 1.0, dur) { EasingFunction = ease };
            var scaleUp = new DoubleAnimation(0.92, 1.0, dur) { EasingFunction = ease };

            // 애니메이션 완료 후 변환 해제 (스케일 잔상 방지)
            scaleUp.Completed += (s, e) => {
                ModalScale.ScaleX = 1.0;
                ModalScale.ScaleY = 1.0;
            };

            ModalDialogOverlay.BeginAnimation(OpacityProperty, fadeIn);
            ModalScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            ModalScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
        }

        /// <summary>
        /// Fades the modal out and shrinks it to 0.9 over 150 ms. afterClosed runs only after the
        /// overlay has been collapsed, so a callback may safely open the next dialog.
        /// </summary>
        public void CloseCustomDialog(Action afterClosed = null)
        {
            _isModalOpen = false;

            // 애니메이션: 페이드 아웃 & 스케일 다운
            var dur = new Duration(TimeSpan.FromMilliseconds(150));
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fadeOut = new DoubleAnimation(1.0, 0.0, dur) { EasingFunction = ease };
            var scaleDown = new DoubleAnimation(1.0, 0.9, dur) { EasingFunction = ease };

            // The callback runs after the overlay is hidden; a dialog opened from it sets the
            // overlay visible again and starts its own fade-in.
            fadeOut.Completed += (s, e) => {
                ModalDialogOverlay.Visibility = Visibility.Collapsed;
                afterClosed?.Invoke();
            };

            ModalDialogOverlay.BeginAnimation(OpacityProperty, fadeOut);
            ModalScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            ModalScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        }

        /// <summary>
        /// Hides the modal with no animation and leaves it at 0.9 scale and zero opacity. It does
        /// not run either stored callback.
        /// </summary>
        private void CloseCustomDialogInstant()
        {
            _isModalOpen = false;
            ModalDialogOverlay.Visibility = Visibility.Collapsed;
            ModalDialogOverlay.Opacity = 0.0;
            ModalScale.ScaleX = 0.9;
            ModalScale.ScaleY = 0.9;
        }

        /// <summary>
        /// The action is copied to a local before closing. By the time the fade ends, a dialog
        /// opened elsewhere may have replaced the field.
        /// </summary>
        private void ModalPrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            var action = _modalConfirmAction;
            CloseCustomDialog(() => action?.Invoke());
        }

        private void ModalSecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            var action = _modalCancelAction;
            CloseCustomDialog(() => action?.Invoke());
        }

        /// <summary>
        /// Routes keys by page, first match wins: open modal, login, QR, result, then non-payment
        /// tabs, and the keypad last. Every branch returns after handling its keys, so, for
        /// example, digits typed on the QR page never change the amount. Nothing happens while the
        /// window is collapsed.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_isExpanded)
            {
                return;
            }

            // 1) 커스텀 모달 열려있을 때: 모달 전용 키 처리
            if (_isModalOpen)
            {
                if (e.Key == Key.Escape)
                {
                    // A visible secondary button means a confirm dialog, so Escape acts as cancel
                    // there; on an alert, Escape runs the OK callback.
                    if (ModalSecondaryButton.Visibility == Visibility.Visible)
                        ModalSecondaryButton_Click(this, new RoutedEventArgs());
                    else
                        ModalPrimaryButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    ModalPrimaryButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                return;
            }

            // 2) 로그인 페이지
            if (_isLoginPageOpen)
            {
                if (e.Key == Key.Enter)
                {
                    // The disabled button marks a login already in progress.
                    if (LoginButton.IsEnabled) LoginButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    Collapse();
                    e.Handled = true;
                }
                return;
            }

            // 3) QR 결제 표시 페이지
            if (_isQrPageOpen)
            {
                // Escape on the QR page only opens the cancel confirmation; the payment stops only
                // if that is confirmed.
                if (e.Key == Key.Escape)
                {
                    CancelPayment_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                return;
            }

            // 4) 결제 성공 페이지
            if (_isPaymentSuccessPageOpen)
            {
                // Both keys start a new payment from the result page.
                if (e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    SuccessNewPayment_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                return;
            }

            // 5) 결제 외 탭 (영수증/매출/설정)
            if (_currentTab != PosTab.Payment)
            {
                // Escape returns to the keypad from any non-payment tab, and Enter saves only on
                // the settings tab.
                if (e.Key == Key.Escape)
                {
                    SwitchTab(PosTab.Payment, true);
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter && _currentTab == PosTab.Settings)
                {
                    SaveSettings_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                return;
            }

            // 6) 결제 금액 입력 페이지(Payment)
            // 숫자키 (상단 0~9)
            if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                // The digit keys are consecutive in the Key enum, so subtracting D0 gives the
                // digit: D7 minus D0 is 7.
                AddDigit(((int)(e.Key - Key.D0)).ToString());
                e.Handled = true;
            }
            // 숫자키 (NumPad 0~9)
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                AddDigit(((int)(e.Key - Key.NumPad0)).ToString());
                e.Handled = true;
            }
            // Backspace키 (한 글자씩 삭제)
            else if (e.Key == Key.Back)
            {
                KeypadBackspace_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            // Esc키 (축소)
            else if (e.Key == Key.Escape)
            {
                Collapse();
                e.Handled = true;
            }
            // Del키 (초기화)
            else if (e.Key == Key.Delete)
            {
                KeypadClear_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            // Enter키 (결제 확인/다음 버튼)
            else if (e.Key == Key.Return)
            {
                // Enter starts the payment only for a positive amount, but the key is marked
                // handled either way.
                if (_amount > 0)
                {
                    NextButton_Click(this, new RoutedEventArgs());
                }
                e.Handled = true;
            }
        }

        private void MenuOpen_Click(object sender, RoutedEventArgs e)
        {
            // The context-menu actions reuse the same methods as the on-screen controls.
            Expand();
        }

        private void MenuResetPosition_Click(object sender, RoutedEventArgs e)
        {
            ResetToBottomRight();
        }

        private void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings();
        }

        private void MenuToggleTopmost_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // The item's IsChecked is used as the new state. It is applied to the window,
                // saved, and mirrored into the settings checkbox.
                bool state = item.IsChecked;
                this.Topmost = state;
                AppSettings.Current.Topmost = state;
                AppSettings.Current.Save();
                
                TopmostCheckBox.IsChecked = state;
            }
        }

        private void MenuToggleAutoStart_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // Registers or removes auto-start at once, saves the flag and mirrors it into the
                // settings checkbox.
                bool state = item.IsChecked;
                AppSettings.Current.AutoStart = state;
                AppSettings.SetAutoStart(state);
                AppSettings.Current.Save();

                AutoStartCheckBox.IsChecked = state;
            }
        }

        private void MenuLogout_Click(object sender, RoutedEventArgs e)
        {
            // Both branches expand first, so the login page or the logout confirmation appears in
            // the open panel. Expand only starts its animation, and the page change follows
            // immediately.
            if (!AuthSession.Current.IsLoggedIn)
            {
                if (!_isExpanded) Expand();
                ShowLoginPage();
            }
            else
            {
                if (!_isExpanded) Expand();
                LogoutButton_Click(sender, e);
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            Application.Current.Shutdown();
        }

        // 설정창 열기 헬퍼
        private void OpenSettings()
        {
            // Expands only when collapsed, so an already open panel just switches to the settings
            // tab.
            if (!_isExpanded) Expand();
            ShowSettingsPage();
        }

        private void UpdateTopmostMenuChecked(bool isTopmost)
        {
            // Finds the menu item by searching its header text for a fixed word and updates only
            // the first match. Changing that header text in the menu resource would stop this
            // sync.
            var menu = this.Resources["FloatingMenu"] as ContextMenu;
            if (menu != null)
            {
                foreach (var item in menu.Items)
                {
                    if (item is MenuItem mi && (mi.Header?.ToString()?.Contains("Topmost") ?? false))
                    {
                        mi.IsChecked = isTopmost;
                        break;
                    }
                }
            }
        }

        private void UpdateAutoStartMenuChecked(bool isAutoStart)
        {
            // Same header-text search as the topmost item, keyed on the Korean auto-start label.
            var menu = this.Resources["FloatingMenu"] as ContextMenu;
            if (menu != null)
            {
                foreach (var item in menu.Items)
                {
                    if (item is MenuItem mi && (mi.Header?.ToString()?.Contains("자동 실행") ?? false))
                    {
                        mi.IsChecked = isAutoStart;
                        break;
                    }
                }
            }
        }

        // 환경 설정 배지 및 타이틀 업데이트
        private void UpdateEnvironmentBadge()
        {
            // The badge visibility and the tooltip come from separate environment properties. The
            // test tooltip includes the API base URL.
            bool showBadge = AppEnvironment.Current.ShowTestBadge;
            TestEnvBadge.Visibility = showBadge ? Visibility.Visible : Visibility.Collapsed;
            TestEnvBadge.ToolTip = AppEnvironment.Current.IsProduction ? "운영 환경 (Production)" : $"테스트 환경 (Test) - {AppEnvironment.Current.ApiBaseUrl}";
        }

        /// <summary>
        /// One-minute timer that drives update checks.
        /// </summary>
        private DispatcherTimer _autoUpdateTimer;
        /// <summary>
        /// Guards against overlapping checks. The async tick does not wait for the previous check,
        /// and Expand also starts checks.
        /// </summary>
        private bool _isCheckingUpdate = false;

        // ==============================================================
        //  자동 업데이트 주기적 조회 타이머
        // ==============================================================
        private void StartAutoUpdateTimer()
        {
            // Stopping any earlier timer before creating a new one keeps a repeated call from
            // leaving two timers running.
            _autoUpdateTimer?.Stop();
            _autoUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _autoUpdateTimer.Tick += async (s, e) =>
            {
                await CheckAutoUpdateAsync();
            };
            // The immediate check below returns at once if the window is still collapsed, as it is
            // at load. In that case the first real check comes from Expand's completion or from
            // the next tick.
            _autoUpdateTimer.Start();

            // 시작 시 1회 즉시 조회
            _ = CheckAutoUpdateAsync();
        }

        // ==============================================================
        //  자동 업데이트 점검 가능 조건
        // ==============================================================
        private bool CanPerformUpdate()
        {
            // 창이 아이콘으로 접혀있으면 업데이트 점검 생략
            if (!_isExpanded) return false;

            // QR 화면 표시 중이면 생략
            if (QrDisplayPage != null && QrDisplayPage.Visibility == Visibility.Visible) return false;

            // 결제 중(폴링 진행 중)이면 생략
            if (_pollingTimer != null && _pollingTimer.IsEnabled) return false;

            // 알림창(모달) 열려있으면 생략
            if (_isModalOpen) return false;

            // 이미 업데이트 다운로드 중이면 생략
            if (UpdateProgressOverlay != null && UpdateProgressOverlay.Visibility == Visibility.Visible) return false;

            // All five conditions must hold: expanded, no QR page, no running poll, no modal, and
            // no download overlay. Collapse clears _isExpanded at its start, so a collapse in
            // progress already blocks checks.
            return true;
        }

        // ==============================================================
        //  자동 업데이트 서버 조회
        // ==============================================================
        private async Task CheckAutoUpdateAsync()
        {
            // Both guards are checked before any network call, so a collapsed or busy window never
            // queries the update server.
            if (_isCheckingUpdate) return;
            if (!CanPerformUpdate()) return;

            try
            {
                _isCheckingUpdate = true;
                // The conditions are checked again after the await, because a payment or dialog
                // may have started while the query was running.
                var updateInfo = await UpdateManager.CheckForUpdateAsync();
                
                // 조회 중 상태가 변경되었을 수도 있으므로, 조회 완료 후 상태 재점검
                if (updateInfo != null && updateInfo.HasUpdate && CanPerformUpdate())
                {
                    PromptUpdateDialog(updateInfo);
                }
            }
            catch (Exception)
            {
                // 업데이트 서버 장애 시 사용자 결제 방해 방지를 위해 조용히 무시
            }
            finally
            {
                // Cleared on every path, so a failed query does not block later checks.
                _isCheckingUpdate = false;
            }
        }

        // ==============================================================
        //  업데이트 안내 프롬프트
        // ==============================================================
        private void PromptUpdateDialog(AppVersionInfo info)
        {
            // Builds the prompt text: a leading v is added to the latest version when it lacks
            // one, and the release notes are appended only when they are not blank.
            string currentVersion = UpdateManager.CurrentVersionString;
            string latestVersion = info.LatestVersion.StartsWith("v") ? info.LatestVersion : "v" + info.LatestVersion;
            string notes = !string.IsNullOrWhiteSpace(info.ReleaseNotes) ? $"\n\n[업데이트 내용]\n{info.ReleaseNotes}" : "";

            // A required update gets a one-button alert, so OK, Enter and Escape all start the
            // download. An optional update gets a confirm dialog that can be dismissed.
            if (info.IsRequired)
            {
                // 필수 업데이트 (강제 업데이트, 거절 불가)
                ShowCustomAlertDialog(
                    "필수 업데이트 안내",
                    $"원활한 서비스 이용을 위해 최신 버전으로 업데이트가 필요합니다.\n\n현재 버전: {currentVersion}\n최신 버전: {latestVersion}{notes}",
                    "지금 업데이트", "🚀", "#EFF6FF", "#314B9F",
                    onOk: () => StartUpdateDownload(info)
                );
            }
            else
            {
                // 선택 업데이트
                ShowCustomConfirmDialog(
                    "새 버전 출시 안내",
                    $"새로운 버전이 출시되었습니다.\n지금 업데이트 하시겠습니까?\n\n현재 버전: {currentVersion}\n최신 버전: {latestVersion}{notes}",
                    "지금 업데이트", "다음에 하기", "🚀", "#EFF6FF", "#314B9F",
                    onConfirm: () => StartUpdateDownload(info)
                );
            }
        }

        // ==============================================================
        //  업데이트 다운로드 및 적용
        // ==============================================================
        private async void StartUpdateDownload(AppVersionInfo info)
        {
            // The progress overlay appears before the download starts. While it is visible,
            // CanPerformUpdate returns false, so no second prompt can stack on top.
            UpdateVersionLabel.Text = $"최신 버전({info.LatestVersion})을 다운로드합니다.";
            UpdateProgressBar.Value = 0;
            UpdatePercentText.Text = "0%";
            UpdateStatusText.Text = "다운로드 중...";
            UpdateProgressOverlay.Visibility = Visibility.Visible;

            try
            {
                // Progress may be reported from another thread, so each update goes through
                // Dispatcher.Invoke before touching the controls. At 100% the status text switches
                // to the apply-and-restart message.
                await UpdateManager.DownloadAndApplyUpdateAsync(info, (progress) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateProgressBar.Value = progress;
                        UpdatePercentText.Text = $"{progress}%";
                        if (progress >= 100)
                        {
                            UpdateStatusText.Text = "업데이트 적용 및 재시작 중...";
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                // On failure the overlay is hidden, which lets later checks run again, and the
                // error message is shown in an alert.
                UpdateProgressOverlay.Visibility = Visibility.Collapsed;
                ShowCustomAlertDialog("업데이트 실패", $"업데이트 다운로드 중 오류가 발생했습니다.\n\n({ex.Message})", "확인", "⚠️", "#FEF2F2", "#DC2626");
            }
        }
    }
}
