/*
 * Edits the controller input assignments kept in MachineSettings, each stored as one signed int:
 * its magnitude is the input number (1 to MAX_INPUTS), its sign is the level (negative for low),
 * and 0 means unassigned. Page_Loaded copies these values into the number and level boxes. Every
 * focus loss or level click converts the boxes back, queues a disk save and pushes IO settings to
 * the active controller. Page_Unloaded saves once more and flags the settings for sending. The
 * state column is filled only by UpdateInputStates, which this page never calls itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PathMaster
{
    // Страница настройки входов контроллера. Производит ввод и вывод всех параметров со страницы,
    // а также чтение состояния входов с контроллера
    public partial class SettingsInputs : Page
    {
        /// <summary>
        /// Upper clamp used by ParseIntSetting, so typing "20" is stored and shown as 16.
        /// </summary>
        public const int MAX_INPUTS = 16;

        public SettingsInputs()
        {
            InitializeComponent();
        }

        // Событие: Страница загружена
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettingsToControls();
            MainWindow.active_controller.RequestIOStates();
        }

        // Событие: Страница выгружена.
        // Выгружается каждый раз при переходе на другую страницу
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Controls are copied into MachineSettings first, so the send flag and the 3D update
            // below see the values just edited.
            SaveSettingsFromControls();

            // Применяем настройки в реальном времени, как только пользователь уходит со страницы,
            // еще до начала вычисления 3D-пути
            MainWindow.need_to_send_settings = true;        // Контроллеру нужно будет отправить новые настройки
            MainWindow.Update3D();                          // Обновляем 3D-вид

            // Сохраняем все настройки на диск, когда пользователь уходит со страницы
            Dispatcher.BeginInvoke(new Action(MachineSettings.SaveMachineSettings));
        }

        // Загрузка всех входов из настроек в поля страницы
        private void LoadSettingsToControls()
        {
            SetInputControl(EStop_1_Num, EStop_1_Type, MachineSettings.estop_1_input);
            SetInputControl(EStop_2_Num, EStop_2_Type, MachineSettings.estop_2_input);
            SetInputControl(EStop_3_Num, EStop_3_Type, MachineSettings.estop_3_input);
            SetInputControl(Home_X_Num, Home_X_Type, MachineSettings.home_x_input);
            SetInputControl(Home_Y_Num, Home_Y_Type, MachineSettings.home_y_input);
            SetInputControl(Home_Z_Num, Home_Z_Type, MachineSettings.home_z_input);
            SetInputControl(Home_A_Num, Home_A_Type, MachineSettings.home_a_input);
            SetInputControl(Home_B_Num, Home_B_Type, MachineSettings.home_b_input);
            SetInputControl(Home_C_Num, Home_C_Type, MachineSettings.home_c_input);
            SetInputControl(Z_Sensor_1_Num, Z_Sensor_1_Type, MachineSettings.z_sensor_1_input);
            SetInputControl(Z_Sensor_2_Num, Z_Sensor_2_Type, MachineSettings.z_sensor_2_input);
            SetInputControl(Centerfinder_Num, Centerfinder_Type, MachineSettings.centerfinder_input);
        }

        // Сохранение всех входов в атрибуты класса и сохранение их на диск
        private void SaveSettingsFromControls()
        {
            // Each value is signed from its level box. For example, number "3" with level "Низкий"
            // gives -3. An empty number gives 0 whatever the level, so an unassigned input keeps
            // no level.
            MachineSettings.estop_1_input      = GetInputValue(EStop_1_Num,      EStop_1_Type);
            MachineSettings.estop_2_input      = GetInputValue(EStop_2_Num,      EStop_2_Type);
            MachineSettings.estop_3_input      = GetInputValue(EStop_3_Num,      EStop_3_Type);
            MachineSettings.home_x_input       = GetInputValue(Home_X_Num,       Home_X_Type);
            MachineSettings.home_y_input       = GetInputValue(Home_Y_Num,       Home_Y_Type);
            MachineSettings.home_z_input       = GetInputValue(Home_Z_Num,       Home_Z_Type);
            MachineSettings.home_a_input       = GetInputValue(Home_A_Num,       Home_A_Type);
            MachineSettings.home_b_input       = GetInputValue(Home_B_Num,       Home_B_Type);
            MachineSettings.home_c_input       = GetInputValue(Home_C_Num,       Home_C_Type);
            MachineSettings.z_sensor_1_input   = GetInputValue(Z_Sensor_1_Num,   Z_Sensor_1_Type);
            MachineSettings.z_sensor_2_input   = GetInputValue(Z_Sensor_2_Num,   Z_Sensor_2_Type);
            MachineSettings.centerfinder_input = GetInputValue(Centerfinder_Num, Centerfinder_Type);

            // BeginInvoke queues the disk write to run after the current handler returns, rather
            // than inside it.
            Dispatcher.BeginInvoke(new Action(MachineSettings.SaveMachineSettings));
        }

        // Установка состояния входа в контроллах
        private static void SetInputControl(TextBox numberTextBox, TextBox typeTextBox, int value)
        {
            // The sign is shown only through the level box. For example, -5 displays "5" with
            // "Низкий", and 0 leaves the number box empty.
            int abs_value = Math.Abs(value);

            numberTextBox.Text = abs_value > 0 ? abs_value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

            // Must follow the Text assignment, because UpdateTypeTextBox decides from the number
            // box text, not from value.
            UpdateTypeTextBox(numberTextBox, typeTextBox, value);
        }

        // Устанавливает поле TextBox typeTextBox в зависимости от значения входа:
        // Прозрачный - если ввод пустой,
        // "Низкий" - если value < 0,
        // "Высокий" - если value > 0
        private static void UpdateTypeTextBox(TextBox numberTextBox, TextBox typeTextBox, int value)
        {
            // Empty, "0" or unparseable text counts as unassigned. The level is then dimmed to
            // "---", and Border_PreviewMouseDown refuses to toggle it.
            if (ParseIntSetting(numberTextBox.Text) == 0)
            {
                // "---" is not "Низкий", so GetInputValue reads it as high. A number typed later
                // therefore defaults to "Высокий".
                typeTextBox.Text = "---";
                typeTextBox.Opacity = 0.1;
            }
            else
            {
                typeTextBox.Text = value < 0 ? "Низкий" : "Высокий";
                typeTextBox.Opacity = 1;
            }
        }

        // Обновить отображение состояния входов, полученного с контроллера
        public void UpdateInputStates()
        {
            // Indexes follow the controller's state array order (homes 0–5, e-stops 6–8, sensors
            // 9–10, centerfinder 11), not the grid row order or the assigned input numbers.
            UpdateInputState(Home_X_State,        0);
            UpdateInputState(Home_Y_State,        1);
            UpdateInputState(Home_Z_State,        2);
            UpdateInputState(Home_A_State,        3);
            UpdateInputState(Home_B_State,        4);
            UpdateInputState(Home_C_State,        5);
            UpdateInputState(EStop_1_State,       6);
            UpdateInputState(EStop_2_State,       7);
            UpdateInputState(EStop_3_State,       8);
            UpdateInputState(Z_Sensor_1_State,    9);
            UpdateInputState(Z_Sensor_2_State,    10);
            UpdateInputState(Centerfinder_State,  11);
        }

        // Обновить текст и цвет TextBox'а с состоянием входа
        private static void UpdateInputState(TextBox stateTextBox, int arrayIndex)
        {
            // If input_states has fewer than 12 entries, the missing slots show "---" instead of
            // throwing.
            if (arrayIndex >= 0 && arrayIndex < RemoteController.input_states.Length)
            {
                if (RemoteController.input_states[arrayIndex])
                {
                    stateTextBox.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 183, 0));
                    stateTextBox.Text = "Активен";
                }
                else
                {
                    stateTextBox.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 93, 115));
                    stateTextBox.Text = "Неактивен";
                }
            }
            else
            {
                stateTextBox.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 93, 115));
                stateTextBox.Text = "---";
            }
        }

        // Возвращает номер входа со знаком по типу входа, например "-1" для входа с низким уровнем
        private static int GetInputValue(TextBox numberTextBox, TextBox typeTextBox)
        {
            int value = ParseIntSetting(numberTextBox.Text);

            // This literal must match exactly the text UpdateTypeTextBox and the toggle write, or
            // every input would read as high.
            return typeTextBox.Text == "Низкий" ? -value : value;
        }

        // Парсит строковое значение из поля с вводом целочисленного аргумента настроек в int.
        // Ограничивает его допустимым диапазоном
        private static int ParseIntSetting(string? value)
        {
            // NumberStyles.Integer allows surrounding spaces and a sign. "-3" clamps to 0 and "99"
            // to 16, while null, letters or an int overflow fail TryParse and give 0.
            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int x))
                return Math.Max(0, Math.Min(MAX_INPUTS, x));
            else
                return 0;
        }

        // Событие: изменен текст в поле TextBox с целочисленным аргументом
        private void TB_IntTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                string cleanedText = Formatter.Clean_IntText(textBox.Text);

                // The caret moves left by the number of characters removed, never below 0. For
                // example, caret 3 in a 3-character text cleaned to 2 characters lands at 2.
                int caretIndex = Math.Max(0, textBox.CaretIndex + cleanedText.Length - textBox.Text.Length);

                textBox.Text = cleanedText;
                // Set after Text, because assigning Text moves the caret.
                textBox.CaretIndex = caretIndex;
            }
        }

        // Событие: двойной клик по TextBox. Выделяем все содержимое
        private void TB_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            textBox.SelectAll();    // Выделяем весь текст 
        }


        // Событие: клик по тексту "Низкий/Высокий"
        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The toggle needs the left button, but the save and send below run for any button
            // press.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Находим Border и его дочерний TextBox
                if (sender is Border border && border.Child is TextBox typeTextBox)
                {
                    // Определяем соответствующий input_num TextBox
                    var inputNumTextBox = FindName(typeTextBox.Name.Replace("Type", "Num")) as TextBox;

                    // Меняем значение по клику, если есть входной аргумент
                    if (inputNumTextBox != null && ParseIntSetting(inputNumTextBox.Text) > 0)
                    {
                        // Any text other than "Низкий", including "---", becomes "Низкий".
                        typeTextBox.Text = (typeTextBox.Text == "Низкий") ? "Высокий" : "Низкий";     // Переключаем активное состояние входа

                        // The value is rebuilt from the toggled text so that the opacity and text
                        // stay consistent with the number box.
                        UpdateTypeTextBox(inputNumTextBox, typeTextBox, GetInputValue(inputNumTextBox, typeTextBox));
                    }
                }
            }

            // MachineSettings must hold the new signed values before SendIOSettings runs.
            SaveSettingsFromControls();

            // Обновляем входы контроллера в реальном времени,
            // когда пользователь переключается между низким/высоким уровнем для входа
            MainWindow.active_controller.SendIOSettings();
        }

        // Событие: TextBox потерял фокус
        private void TB_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Ограничиваем значение допустимым диапазоном
                int value = ParseIntSetting(textBox.Text);
                // Normalises the entry. For example, "007" becomes "7", "25" becomes "16" and "0"
                // becomes empty. This assignment passes through TB_IntTextChanged again.
                textBox.Text = value > 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

                // Определяем правильный валидный вывод в typeTextBox
                var typeTb = FindName(textBox.Name.Replace("Num", "Type")) as TextBox;
                // GetInputValue keeps the current level, so a previously unassigned input ("---")
                // that now has a number becomes "Высокий".
                if (typeTb != null)
                    UpdateTypeTextBox(textBox, typeTb, GetInputValue(textBox, typeTb));
            }

            // Runs on every focus loss, even when nothing changed, so each one writes to disk and
            // to the controller.
            SaveSettingsFromControls();

            // Обновляем входы контроллера в реальном времени
            MainWindow.active_controller.SendIOSettings();
        }
    }
}
