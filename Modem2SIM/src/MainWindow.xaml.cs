/*
 * Runs a desktop window that finds a modem on a serial port or reaches one through a remote
 * server, reads and writes its configuration, and loads or saves that configuration as .mcf files.
 * ModemModel holds the chosen model (auto, 1xSIM, 2xSIM, Wi-Fi or ISM), and it decides which CMD
 * calls open, read, write and close the port and which panels the window shows; CMD handles the
 * device exchange and XML handles the file format. Long operations run on worker threads. They set
 * lockOperations, report through the shared StatusCodeF and CMD.pbRefresh, and pass every control
 * update back through the Dispatcher. A session connects first (FindModem, then ConnectModem, then
 * GetInfo), then reads into the panels (UpModemConfig) or loads a file, then collects the edited
 * fields (GetConfigurationFromExpander*) and writes them (DownModemConfig), which closes the port
 * afterwards. Errors arrive as 16-bit codes, and ErrorLog maps their high and low bytes to the two
 * message tables.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Net;
using Commands;
using Protocols;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Timers;

namespace Modem2SIM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Класс обработки команд по протоколу Wismo
        /// </summary>
        
        ModemCommandsClass CMD = new ModemCommandsClass();                                                // Класс обработки команд по протоколу Wismo

        /// <summary>
        /// Напоминание о назначении режимов
        /// </summary>
        private const Byte MODE_AUTO   = 0;
        /// <summary>
        /// The mode values are also the item indexes of ComboBoxModel, because the handlers assign
        /// ModemModel straight to SelectedIndex. Their order must therefore match the list in the
        /// window. MODE_AUTO (0) makes FindModem scan every listed port instead of using the chosen
        /// one.
        /// </summary>
        private const Byte MODE_1xSIM  = 1;
        private const Byte MODE_2xSIM  = 2;
        private const Byte MODE_WIFI   = 3;
        private const Byte MODE_ISM    = 4;
        /// <summary>
        /// Класс обработки XML (файла конфигурации)
        /// </summary>
        XML_Configuration XML = new XML_Configuration();

        /// <summary>
        /// Информация о модеме 
        /// </summary>
        ModemCommandsClass.ModemInfo ModemInfo;                                                           // Информация о модеме
        /// <summary>
        /// Конфигурация 2xSIM-модема
        /// </summary>
        ModemCommandsClass.Modem2xSIMConfiguration Modem2xSIMConfiguration;                               // Конфигурация 2xSIM-модема
        /// <summary>
        /// Конфигурация 1xSIM-модема
        /// </summary>
        ModemCommandsClass.Modem1xSIMConfiguration Modem1xSIMConfiguration;                               // Конфигурация 1xSIM-модема
        /// <summary>
        /// Конфигурация WiFi-модема
        /// </summary>
        ModemCommandsClass.ModemWiFiConfiguration  ModemWiFiConfiguration;                                // Конфигурация WiFi-модема
        /// <summary>
        /// Конфигурация ISM 868 МГц-модема
        /// </summary>
        ModemCommandsClass.ModemISMConfiguration   ModemISMConfiguration;                                 // Конфигурация ISM-модема
        /// <summary>
        /// Скорости обмена и частоты
        /// </summary>
        private String[] SpeedGPRS = { "1200", "2400", "4800", "9600", "14400", "19200", "38400", "57600", "76800", "115200" };    // Скорости GPRS
        /// <summary>
        /// Configurations store the baud rate as an index into whichever of these two lists is
        /// loaded into expSPEEDBAUD, not as the rate itself. Index 3 reads as 9600 in SpeedGPRS but
        /// as 57600 here, so the right list must be filled before a stored index is applied.
        /// </summary>
        private String[] SpeedWiFi = { "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600" };              // Скорости WiFi
        /// <summary>
        /// ISM configurations keep FREQ as an index into this list, so index 2 selects 868.9.
        /// Reordering the entries changes which frequency a saved index refers to.
        /// </summary>
        private String[] FreqList = { "868.7", "868.8", "868.9", "869.0", "869.1", "869.2" };                                    // Частоты ISM 868 МГц
        /// <summary>
        /// Список типов ошибок
        /// </summary>
        private String[] ErrorDEVICE = {"[1]: Ошибка начала кадра",
                                         "[2]: Ошибка конца кадра",
                                         "[3]: Неверный заголовок кадра",
                                         "[4]: Ошибка номера кадра",
                                         "[5]: Ошибка контрольной суммы",
                                         "[6]: Превышено время ожидания ответа",
                                         "[7]: Ошибка в коде подтверждения команды",
                                         "[8]: Нет данных",
                                         "[9]: Ошибка принятия кадра",
                                         "[10]: Недостаточное напряжение питания",
                                         "[11]: Неизвестная команда",
                                         "[12]: Неверный формат",
                                         "[13]: Некорректный пароль",
                                         "[14]: Переданный блок пересекает границу страницы",
                                         "[15]: Текущая страница не завершена и не записана",
                                         "[16]: Нет данных в текущей странице",
                                         "[17]: Таймаут при стирании или программировании",
                                         "[18]: Ошибка при стирании",
                                         "[19]: Запись в защищенную страницу",
                                         "[20]: Ошибка при верификации записанных данных",
                                         "[21]: Ошибка CRC конфигурации",
                                         "[22]: Ошибка переключения SIM-карт",
                                         "[23]: Отсутствует SIM-карта",
                                         "[24]: Ошибка записи в COM-порт",
                                         "[25]: COM-порт недоступен",
                                         "[26]: Ошибка входа в режим Access (PROG_SERV)",
                                         "[27]: Ошибка входа в режим Access (CONFIG_SERV)",
                                         "[28]: Ошибка входа в режим Access (PROG_DEV)",
                                         "[29]: Ошибка входа в режим Access (CONFIG_DEV)",
                                         "[30]: Модем не найден",
                                         "[31]: Обнаружен GPRS модуль",
                                         "[32]: Обнаружен WI-FI модуль",
                                         "[33]: Ошибка записи файла конфигурации!",
                                         "[34]: Ошибка чтения файла конфигурации!",
                                         "[35]: Выбран некорректный файл конфигурации!",
                                         "[36]: Ошибка подключения к серверу!",
                                         "[37]: Ошибка передачи данных серверу",
                                         "[38]: Обнаружен ISM 868 МГц модуль",
                                         "[255]: Фатальная ошибка"};
        /// <summary>
        /// Список типов ошибок
        /// </summary>
        private String[] ErrorAPPLICATION = {"[1]: Ошибка перехода в режим конфигурирования",
                                         "[2]: Ошибка сброса устройства",
                                         "[3]: Ошибка чтения конфигурации",
                                         "[4]: Ошибка чтения реквизитов",
                                         "[5]: Ошибка записи конфигурации",
                                         "[255]: Фатальная ошибка"};
        /// <summary>
        /// Информации для формирования ИУ
        /// </summary>
        private   Byte         ModemModel      = MODE_AUTO;                                          // 2 / 1
        /// <summary>
        /// This is the port name used by every connect call. In auto mode FindModem overwrites it
        /// with the port where a finder reported a modem, and the connect click reloads it from the
        /// combo box.
        /// </summary>
        private   String       MODEM_PORT      = "";                                                 // COM-порт
        /// <summary>
        /// The long operations set this for as long as they run, and each button handler checks it
        /// first. A click during a connect, read or write is dropped, not queued.
        /// </summary>
        private   Boolean      lockOperations  = false;                                              // Блокировка операций
        /// <summary>
        /// The IP and port text handlers set this flag. ConnectServer then opens a new server
        /// connection even when CheckConnect reports the old one as alive, and it clears the flag
        /// only after a successful connection.
        /// </summary>
        private   Boolean      ChangeRemoteAddr= false;                                              // Изменились параменты подключения к серверу

        /// <summary>
        /// Общая информация
        /// </summary>
        private   String       BaseDir       = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);        // Каталог приложения
        /// <summary>
        /// The open and save dialogs start in a subfolder of this directory named after the current
        /// model, for example Configuration\2xSIM.
        /// </summary>
        private   String       BaseConfigDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Configuration";     // Поддиректория конфигураций
        /// <summary>
        /// This array is kept in step with the items of ComboBoxCOMPort, so one index picks both
        /// the visible item and the port name. FindModem and CheckPortTimeTickAction rely on that
        /// match.
        /// </summary>
        private   String[]     ComPorts;                                                              // Список COM-портов
        /// <summary>
        /// This array has one slot per listed port and is shared with the finder threads. FindModem
        /// fills every slot with 255 before the search, and afterwards it treats any value other
        /// than 0 and 255 as the mode code of a modem found on that port.
        /// </summary>
        private   Byte[]       ModemList;                                                             // Список найденных модемов по ассоциации с COM-портом
        /// <summary>
        /// This becomes true only after ConnectModem finishes a handshake. While it is true the
        /// model-selection handlers do nothing, and ConnectModem closes the port before opening it
        /// again. DownModemConfig clears it after each write.
        /// </summary>
        private   Boolean      ModemConnected = false;                                                // Статус соединения
        /// <summary>
        /// This is a one-element array rather than a bool so that the finder threads get the same
        /// object. FindModem then reads element 0 as the signal that the search has ended.
        /// </summary>
        private   Boolean[]    SearchComplete;                                                        // Поиск выполнен
        /// <summary>
        /// CheckGPS sets this from the modem name. It decides which baud list the 2xSIM panels get,
        /// whether the GPS and network checkboxes appear, and which kind of 2xSIM file is accepted.
        /// </summary>
        private   Boolean      receiverGPS = false;                                                   // Определение модели с GPS
        /// <summary>
        /// Check4G sets this flag. On 4G models the operator fields stay editable, the base-station
        /// list and IoT panel appear, the IoT masks are packed into the configuration, and the 3G
        /// box is locked unchecked.
        /// </summary>
        private   Boolean      model4G = false;                                                       // Определение модели с 4G
        /// <summary>
        /// GetInfo sets this to the first digit of the Wi-Fi module's application version. The
        /// value 2 switches the Wi-Fi panel to the reduced option set of LockOptionsWiFi2, and SERV
        /// and CLNT then come from the stored configuration instead of the combo boxes.
        /// </summary>
        private   Byte         VERSION_WIFI = 0;
        
        /// <summary>
        /// Таймер обновления Logo
        /// </summary>
        private   System.Timers.Timer LogoTimer = new System.Timers.Timer();                           // Таймер обновления заставки
        
        /// <summary>
        /// Таймер проверки COM-порта
        /// </summary>
        private   System.Timers.Timer CheckPortTimer = new System.Timers.Timer();                      // Таймер проверки COM-порта

        #region RemoteConnect
        /// <summary>
        /// After btnConnectServer_Click has run GetConnectionIPAddress, this holds the resolved
        /// address text, not the text the user typed.
        /// </summary>
        private   String       ipRemote        = "";                                                  // SERVER IP
        /// <summary>
        /// The value is checked to be numeric before the connect thread starts, but it is kept as
        /// text for CMD.RemoteServerConnect.
        /// </summary>
        private   String       portRemote      = "";                                                  // SERVER PORT
        /// <summary>
        /// This is the raw text of the device serial box. GetSerialNumber turns its last eight
        /// characters into the four address bytes.
        /// </summary>
        private   String       addrRemote      = "";                                                  // IMEI
        /// <summary>
        /// The timeout is in seconds and is never below 5 once btnConnectModemRemote_Click has
        /// checked it. It is multiplied by 1000 before it reaches CMD.SetTimeOut.
        /// </summary>
        private   String       timeoutRemote   = "";                                                  // TIMEOUT
        #endregion
        #region Modem2xSIMConfigurationAccess

        /// <summary>
        /// Номер группы, первый символ - номер адреса.
        /// </summary>
        private   Byte         Addr = 0;                                                              // Номер группы, первый символ - номер адреса.
        /// <summary>
        /// Номер группы, второй символ - номер функции.
        /// </summary>
        private   Byte         Func = 0xD3;                                                           // Номер группы, второй символ - номер функции.
        /// <summary>
        /// Код ошибки определения проблем связи с модемом
        /// </summary>
        private   UInt16       StatusCodeF;                                                           // Код ошибки определения проблем связи с модемом
        /// <summary>
        /// Автоматический поиск WISMO
        /// </summary>
        private   Boolean      AutoFindWismo = false;                                                 // Автоматический поиск WISMO
        /// <summary>
        /// Возможность загрузки данных из файла в панели расширенных настроек
        /// </summary>
        private   Boolean      DownloadData = false;  
        #endregion

        #region OpenDialog
        /// <summary>
        /// Both dialogs are created once and reused. The last chosen file name therefore stays in
        /// OpenDlg.FileName between uses, and ShowTest reads it from there.
        /// </summary>
        private   OpenFileDialog OpenDlg = new OpenFileDialog();                                      // Открыть файл
        private   SaveFileDialog SaveDlg = new SaveFileDialog();                                      // Сохранить файл
        #endregion

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // This byte counter serves as the next free ComPorts slot and grows that array by one
            // element per port found.
            byte i = 0;
            try
            {
                toolbarRemote.Visibility = Visibility.Hidden;
                // Each port name goes into the combo box and into ComPorts at the same index.
                // FindModem and CheckPortTimeTickAction depend on that correspondence.
                foreach (string s in SerialPort.GetPortNames())
                {
                    ComboBoxCOMPort.Items.Add(s);
                    Array.Resize(ref ComPorts, i + 1);
                    ComPorts[i] = s;
                    i++;
                }

                // The first port is preselected so that MODEM_PORT holds a name before the user
                // picks one.
                ComboBoxCOMPort.SelectedIndex = 0;
                MODEM_PORT = ComboBoxCOMPort.Text;

                // When the operating system reports major version 5, the port icon is shrunk to 36
                // by 36.
                if (Environment.OSVersion.Version.Major == 5)
                {
                    imgPort.Width = 36;
                    imgPort.Height = 36;
                }

                // The current Addr and Func are passed to the command layer before anything is
                // sent. CheckNum_Click repeats this call whenever Addr changes.
                CMD.ChangeModemTitle(Addr, Func);
                // The window starts in auto mode, where FindModem chooses the port, so the manual
                // port selector stays disabled until a model is picked.
                AutoButtonEnable(false);
                HideExp();

                // These lines restore the server address, port, device serial and timeout that
                // Window_Closing saved in the previous session.
                TextBoxIP.Text = Properties.Settings.Default.IP;
                TextBoxPort.Text = Convert.ToString(Properties.Settings.Default.Port);
                TextBoxAddr.Text = Properties.Settings.Default.Serial;
                TextBoxTime.Text = Convert.ToString(Properties.Settings.Default.Timeout);
                // The setting is compared as text, so only a stored value of "1" turns automatic
                // search on. The flag is later handed to each finder thread in FindModem.
                if (Convert.ToString(Properties.Settings.Default.AutoFindWismo) == "1") AutoFindWismo = true;
            }
            catch
            {
            }
        }

        #region RemoteMode

        /// <summary>
        /// Метод перевода модема в режим конфигурирования через сервер
        /// </summary>
        private void ConfigurationModeRemote ()
        {
            // This runs on the worker thread started by btnConnectModemRemote_Click. The lock
            // keeps the buttons inert until every attempt has finished.
            lockOperations = true;
            try
            {
                Int32 i = 0;
                // The loop makes up to three attempts. ModemModel is passed by reference so the
                // command layer can report which kind of modem answered through the server, and
                // GetInfo then branches on that value.
                while (i < 3)
                {
                    StatusCodeF = CMD.ConfigurationModeRemote(true, ref ModemModel);
                    // After each attempt the shared progress value is reset, so the bar polled by
                    // ProgressBarStepRefresh starts over for the next try.
                    CMD.pbRefresh = 0;

                    if (StatusCodeF != 0) {; }
                    else break;
                    i++;
                }
                // Setting the value to 100 ends the polling loop in ProgressBarStepRefresh,
                // whether the attempts succeeded or not.
                CMD.pbRefresh = 100;
                if (StatusCodeF != 0)
                {
                    // StatusCodeF is a 16-bit value, so this call picks the ErrorLog overload that
                    // splits the code into an application part and a device part.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        ErrorLog(StatusCodeF);
                    }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // After a remote connection the local-mode button is greyed out. GetInfo
                        // then reads the requisites through the server, because CMD.RemoteMode is
                        // set and the local port check is skipped.
                        btnLocalConnect.IsEnabled = false;
                        btnLocalConnect.Opacity = 0.4;

                        GetInfo();
                    }));
                }
            }
            catch
            {
            }
            // The lock is released even when an exception was swallowed above, so the window never
            // stays locked.
            lockOperations = false;
        }
        
        /// <summary>
        /// Метод установления соединения с сервером
        /// </summary>
        private void ConnectServer ()
        {
                // res stays 0 when an existing link is reused. A connection that is already open
                // and unchanged is therefore reported as success without reconnecting.
                byte res = 0;
                lockOperations = true;
                // A new connection is opened when the link check fails, or when the IP or port
                // boxes were edited since the last successful connection.
                if (CMD.CheckConnect() != 0 || ChangeRemoteAddr)
                {
                    res = CMD.RemoteServerConnect(ipRemote, portRemote);
                }
                // A failed connection gets one more try after an explicit disconnect. Only the
                // result of that second try is reported.
                if (res != 0)
                {
                    res = CMD.Disconnect();
                    res = CMD.RemoteServerConnect(ipRemote, portRemote);
                }
                // Control updates are queued to the UI thread because ConnectServer itself runs on
                // a worker thread started by the click handler.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    btnConnectServer.IsEnabled = true;
                    if (res == 0) StatusMessage("Соединение с сервером установлено", 0);
                    else
                    {
                        // res is a byte, so this call uses the overload that looks the code up in
                        // the device table only.
                        ErrorLog(res);
                        return;
                    }
                    // The modem-connect button and the serial and timeout boxes are enabled only
                    // after a successful server link.
                    imgConnectModemRemote.Opacity = 1;
                    btnConnectModemRemote.IsEnabled = true;
                    TextBoxAddr.IsEnabled = true;
                    TextBoxTime.IsEnabled = true;

                    // The flag is cleared only on success, so a failed attempt keeps forcing a
                    // fresh connection the next time.
                    ChangeRemoteAddr = false;
                    
                }));
                // The lock is released as soon as the UI update has been queued, not after that
                // update has run.
                lockOperations = false;
        }

        /// <summary>
        /// Метод кнопки "Установить"
        /// </summary>
        private void btnConnectServer_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            StatusMessage("Подключение к серверу, подождите...", 1);
            // The server and modem buttons stay disabled until the UI update queued by
            // ConnectServer enables them again.
            btnConnectServer.IsEnabled = false;
            btnConnectModemRemote.IsEnabled = false;
            
            ipRemote     = TextBoxIP.Text;
            portRemote   = TextBoxPort.Text;

            // Определить IP-адрес сервера подключения по IP-адресу или строке Url-адреса
            if (!GetConnectionIPAddress(ipRemote, out ipRemote))
            {
                // When the address cannot be resolved, no thread is started and only the server
                // button is enabled again.
                StatusMessage("Неверный адрес сервера!", 2);
                btnConnectServer.IsEnabled = true;
            }
            else
            {
                try
                {
                    // The conversion is only a check, and the port stays a string. Non-numeric
                    // text and values outside the Int32 range both land in the catch.
                    Convert.ToInt32(portRemote);
                }
                catch
                {
                    StatusMessage("Неверный номер порта!", 2);
                    btnConnectServer.IsEnabled = true;
                    return;
                }
               
               // Connecting can block on network calls, so it runs on its own thread and reports
               // back through the Dispatcher.
               Thread t = new Thread(ConnectServer);
               t.Start();
            }
        }     

        /// <summary>
        /// Перевод серийного номера в массив данных
        /// </summary>
        /// <param name="textAddr">Серийный номер в строковом представлении</param>
        /// <returns>Серийный номер в массиве данных</returns>
        private Boolean GetSerialNumber(string textAddr, out byte[] arrayAddr)
        {
            // Four bytes always come back through arrayAddr, even on failure, so callers must look
            // at the Boolean result before using them.
            byte[] addr = new byte[4];
            arrayAddr = addr;
            // Surrounding spaces are removed before the length rules are applied. Input longer
            // than eight characters keeps only its last eight.
            textAddr = textAddr.Trim();
            try
            {
                // Проверка не превышена длина IMEI-номера
                if (textAddr.Length > 8)
                {
                    // Удаляем цифры спереди, которые уже соверщенно ни на что не влияют 
                    textAddr = textAddr.Remove (0, textAddr.Length - 8);
                }

                // Shorter input cannot fill four bytes. For example, "0012AB34CD" keeps its last
                // eight characters, "12AB34CD", and passes, while "12AB34" is rejected here with a
                // status message.
                if (textAddr.Length < 8)
                {
                    // Проверка на достаточность
                    StatusMessage("Неверный серийный номер прибора", 2);
                    return false;
                }

                // Конвертация номера из строки в массив байт
                string temp = "";
                // Each pair of characters is parsed as one hexadecimal byte, so "12AB34CD" becomes
                // 0x12, 0xAB, 0x34 and 0xCD. A non-hex character such as 'G' makes Convert.ToByte
                // throw, and the catch reports an invalid serial.
                for (int i = 0; i < 4; i++)
                {
                    temp = Convert.ToString(textAddr[i * 2]) + Convert.ToString(textAddr[i * 2 + 1]);
                    addr[i] = Convert.ToByte(temp, 16); // Учитывая тот факт что номер идёт в %Х формате, реобразуем в HEX (Hexadecimal)
                }
            }
            catch
            {
                StatusMessage("Неверный серийный номер прибора", 2);
                return false;
            }
            arrayAddr = addr;
            return true;
        }
        
        /// <summary>
        /// Метод кнопки подключения к модему через сервер
        /// </summary>
        private void btnConnectModemRemote_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;

            // Both boxes are read on the UI thread before any worker thread starts.
            addrRemote = TextBoxAddr.Text;
            timeoutRemote = TextBoxTime.Text;
            byte[] arrayAddr;
            try
            {
                try
                {
                    // A timeout under 5 seconds is raised to 5. Empty or non-numeric text also
                    // falls back to 5, and in either case the finally block writes the corrected
                    // value back to the box.
                    if (Convert.ToInt32(timeoutRemote) < 5)
                    {
                        timeoutRemote = "5";
                    }
                }
                catch
                {
                    timeoutRemote = "5";
                }
                finally
                {
                    TextBoxTime.Text = timeoutRemote;
                }

                // GetSerialNumber shows its own status message, so an invalid serial simply ends
                // the click.
                if (!GetSerialNumber(addrRemote, out arrayAddr))
                {
                    return;
                }
                // The address and timeout must reach the command layer before
                // ConfigurationModeRemote sends anything. The timeout is given in milliseconds, so
                // "12" becomes 12000.
                CMD.SetAddr(arrayAddr);
                CMD.SetTimeOut(Convert.ToInt32(timeoutRemote) * 1000);
               
                // This resets the panels and disables every operation button. GetInfo enables the
                // ones that apply once the modem answers.
                HideExp();
                // Both timers are stopped so that the logo fade and the port polling do not run
                // during the remote session.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                 {
                     LogoTimer.Stop();
                     CheckPortTimer.Stop();

                     Logo.Opacity = 0;
                 }));


                StatusMessage("Подключение к модему, подождите...", 1);
                // The progress thread only queues a polling loop on the UI thread. That loop ends
                // when ConfigurationModeRemote sets CMD.pbRefresh to 100.
                Thread t = new Thread(ProgressBarStepRefresh);
                t.Start();
                Thread m = new Thread(ConfigurationModeRemote);
                m.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Метод кнопки "Прочитать"
        /// </summary>
        private void btnUpModemRemote_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;

            try
            {
                StatusMessage("Чтение конфигурации, подождите...", 1);
                Thread t = new Thread(ProgressBarStepRefresh);
                t.Start();
                // receiverGPS and model4G are refreshed from the last requisites before the read,
                // because the display code in UpModemConfig branches on them.
                CheckGPS();
                Check4G();

                // The read runs off the UI thread. Inside UpModemConfig, its results for the
                // 2xSIM, Wi-Fi and ISM models are passed to the controls through the Dispatcher.
                Thread u = new Thread(UpModemConfig);
                u.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Метод кнопки "Записать"
        /// </summary>
        private void btnDownModemRemote_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;

            StatusMessage("Запись конфигурации, подождите...", 1);
            try
            {
                // The edited fields are collected into the stored configuration and into
                // CMD.ChangeParams before the write thread starts. The 1xSIM writer reads the
                // controls itself, so it has no case here.
                switch (ModemModel)
                {
                    case MODE_2xSIM:
                        {
                            GetConfigurationFromExpander2xSIM();
                            break;
                        }
                    case MODE_WIFI:
                        {
                            GetConfigurationFromExpanderWiFi();
                            break;
                        }
                    case MODE_ISM:
                        {
                            GetConfigurationFromExpanderISM();
                            break;
                        }
                }
                // Progress polling and the write run on separate threads, and the write ends the
                // polling by setting CMD.pbRefresh to 100.
                Thread t = new Thread(ProgressBarStepRefresh);
                t.Start();
                Thread u = new Thread(DownModemConfig);
                u.Start();
            }
            catch
            {
            }
        }

     
        #endregion

        /// <summary>
        /// Показать тестовый режим
        /// </summary>
        private void ShowTest()
        {
            // This shows every panel and optional label and enables all file and modem buttons at
            // once, whether or not a modem is connected.
            expInfo.Visibility = Visibility.Visible;
            expLIST.Visibility = Visibility.Visible;
            expSIM.Visibility = Visibility.Visible;
            expSPEED.Visibility = Visibility.Visible;
            exp3G.Visibility = Visibility.Visible;
            expIOTMODE.Visibility = Visibility.Visible;
            expGPS.Visibility = Visibility.Visible;
            lexpGPS.Visibility = Visibility.Visible;
            exp2G.Visibility = Visibility.Visible;
            lexp2G.Visibility = Visibility.Visible;
            exp3G.Visibility = Visibility.Visible;
            lexp3G.Visibility = Visibility.Visible;
            exp4G.Visibility = Visibility.Visible;
            lexp4G.Visibility = Visibility.Visible;
            expIOT.Visibility = Visibility.Visible;
            lexpIOT.Visibility = Visibility.Visible;
            expSCAN.Visibility = Visibility.Visible;
            lexpSCAN.Visibility = Visibility.Visible;
            expCSSL.Visibility = Visibility.Visible;
            lexpCSSL.Visibility = Visibility.Visible;
            expInfo.Visibility = Visibility.Visible;
            expSIM.Visibility = Visibility.Visible;
            expLAN.Visibility = Visibility.Visible;
            expSPEED.Visibility = Visibility.Visible;
            expUPDATE.Visibility = Visibility.Visible;
            expLIST.Visibility = Visibility.Visible;
            expIOTMODE.Visibility = Visibility.Visible;
            // The margins match the default layout that HideExp restores, except for the two Wi-Fi
            // panels, which are then pulled up by a top margin of -26.
            expInfo.Margin = new Thickness(5, 90, 5, 0);
            expSIM.Margin = new Thickness(5, 5, 5, 0);
            expWIFI.Margin = new Thickness(5, 5, 5, 0);
            expWIFILAN.Margin = new Thickness(5, 5, 5, 0);
            expLAN.Margin = new Thickness(5, 5, 5, 0);
            expSPEED.Margin = new Thickness(5, 5, 5, 0);
            expUPDATE.Margin = new Thickness(5, 5, 5, 0);
            expLIST.Margin = new Thickness(5, 5, 5, 0);
            expIOTMODE.Margin = new Thickness(5, 5, 5, 0);
            expWIFI.Margin = new Thickness(5, -26, 5, 0);
            expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
            lexpLANPRTMUX1.Visibility = Visibility.Visible;
            expLANPRTMUX1.Visibility = Visibility.Visible;


            tabSIM2.IsEnabled = true;
            btnOpenFile.IsEnabled = true;
            imgOpenFile.Opacity = 0.4;
            btnSaveFile.IsEnabled = true;
            imgSaveFile.Opacity = 0.4;
            btnUpModem.IsEnabled = true;
            imgUpModem.Opacity = 0.4;
            btnDownModem.IsEnabled = true;
            imgDownModem.Opacity = 0.4;
            btnOpenFileRemote.IsEnabled = true;
            imgOpenFileRemote.Opacity = 0.4;
            btnSaveFileRemote.IsEnabled = true;
            imgSaveFileRemote.Opacity = 0.4;
            btnUpModemRemote.IsEnabled = true;
            imgUpModemRemote.Opacity = 0.4;
            btnDownModemRemote.IsEnabled = true;
            imgDownModemRemote.Opacity = 0.4;
            TextBoxAddr.IsEnabled = true;
            TextBoxTime.IsEnabled = true;
            btnConnectModemRemote.IsEnabled = true;
            imgConnectModemRemote.Opacity = 0.4;
            // Both capability flags are forced on, so Open2xSIMConfigurationFromFile accepts only
            // a file without the "X" marker and shows the full 4G panel set.
            receiverGPS = true;
            model4G = true;
            // This loads whatever file name the open dialog last held. If that load fails, an
            // error code comes back, and the sample texts below are still applied.
            string ConfigurationXMLFileName = OpenDlg.FileName;
            Open2xSIMConfigurationFromFile(ConfigurationXMLFileName);
            // The 3G box is shown checked but locked.
            exp3G.IsEnabled = false;
            exp3G.IsChecked = true;

            // Fixed sample texts fill the two operator fields and the make-name label.
            expSIMOPR1.Text = "Megafon";
            expSIMOPR2.Text = "Megafon-Ural";
            LabelInfoV2.Content = "123456789asdfghjklasdfghjkldddddddddsfsewffwfwfsfsfe1234";

        }

        /// <summary>
        /// Метод кнопки "Открыть файл"
        /// </summary>
        private void btnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Both toolbars share xmlOpenFile. The click is ignored while a connect, read or write
            // holds the lock.
            if (lockOperations) return;
            xmlOpenFile();
        }

        /// <summary>
        /// Метод кнопки "Открыть файл"
        /// </summary>
        private void btnOpenFileRemote_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            xmlOpenFile();
        }

        /// <summary>
        /// Сохранить файл конфигурации
        /// </summary>
        private void xmlSaveFile()
        {
            try
            {
                // The dialog offers only .mcf files.
                SaveDlg.Filter = "Файлы конфигурации (.mcf)|*.mcf";
                string path = "";
                // The start folder follows the current model. In auto mode path stays empty, and
                // the dialog opens in the Configuration folder itself.
                switch (ModemModel)
                {
                    case MODE_1xSIM:
                        {
                            path = "1xSIM";
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            path = "2xSIM";
                            break;
                        }
                    case MODE_WIFI:
                        {
                            path = "Wi-Fi";
                            break;
                        }
                    case MODE_ISM:
                        {
                            path = "868MHZ";
                            break;
                        }
                }
                SaveDlg.InitialDirectory = BaseConfigDir + @"\" + path;
                // ShowDialog returns a nullable bool. Its Value is false on cancel, and then
                // nothing is written.
                if (SaveDlg.ShowDialog().Value)
                {
                    UInt16 res;
                    string ConfigurationXMLFileName = SaveDlg.FileName;
                    // Each saver builds its configuration from the current controls, not from the
                    // configuration stored after a read.
                    switch (ModemModel)
                    {
                        case MODE_1xSIM:
                            {
                                res = Save1xSIMConfigurationToFile (ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_2xSIM:
                            {
                                res = Save2xSIMConfigurationToFile (ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_WIFI:
                            {
                                res = SaveWiFiConfigurationToFile (ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_ISM:
                            {
                                res = SaveISMConfigurationToFile(ConfigurationXMLFileName);
                                break;
                            }
                        // With no model chosen, nothing is written and success is still reported.
                        default:
                            {
                                res = 0;
                                break;
                            }
                    }
                    // 33 is the code each saver returns when the XML writer fails. Other
                    // exceptions are swallowed inside the savers, and they also end here as
                    // success.
                    if (res == 33)
                    {
                        StatusMessage("Ошибка записи файла конфигурации!", 2);
                        return;
                    }
                    StatusMessage("Файл конфигурации сохранен", 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Открыть файл конфигурации
        /// </summary>
        private void xmlOpenFile()
        {
            try
            {
                OpenDlg.Filter = "Файлы конфигурации (.mcf)|*.mcf";
                
                // In the ISM case the folder name here differs from the save path only in letter
                // case, and Windows paths normally ignore case.
                string path = "";
                switch (ModemModel)
                {
                    case MODE_1xSIM:
                        {
                            path = "1xSIM";
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            path = "2xSIM";
                            break;
                        }
                    case MODE_WIFI:
                        {
                            path = "Wi-Fi";
                            break;
                        }
                    case MODE_ISM:
                        {
                            path = "868MHz";
                            break;
                        }
                }
                OpenDlg.InitialDirectory = BaseConfigDir + @"\" + path;

                // OpenConfiguration returns 1 for an unreadable or mismatched file, 2 for cancel
                // and 0 otherwise. The dialog therefore reappears until the user picks a usable
                // file or cancels.
                byte res = 1;
                while (res == 1)
                {
                    res = OpenConfiguration();
                }
                // A successful load enables saving and writing on both toolbars, so the loaded
                // configuration can be sent or re-saved without reading the modem first.
                if (res == 0)
                {
                    btnSaveFile.IsEnabled = true;
                    imgSaveFile.Opacity = 1;
                    btnDownModem.IsEnabled = true;
                    imgDownModem.Opacity = 1;
                    btnSaveFileRemote.IsEnabled = true;
                    imgSaveFileRemote.Opacity = 1;
                    btnDownModemRemote.IsEnabled = true;
                    imgDownModemRemote.Opacity = 1;
                    StatusMessage("Файл конфигурации открыт", 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Метод таймера обновления заставки
        /// </summary>
        private void LogoTimeTickAction(Object sender, ElapsedEventArgs e)          // Для WPF
        {
            // System.Timers raises Elapsed on a thread-pool thread, so the opacity change is
            // marshalled to the UI thread.
            try
            {
                // The first tick comes after the 5000 ms set in Window_Loaded and switches the
                // timer to 50 ms ticks. Each later tick lowers the opacity by 0.01, so the logo
                // fades out over about 100 ticks, roughly 5 seconds.
                if (LogoTimer.Interval == 5000)
                {
                    LogoTimer.Stop();
                    LogoTimer.Interval = 50;
                    LogoTimer.Start();

                }
                          
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {             
                    // The timer stops once the logo is fully transparent. The connect handlers
                    // also stop it and set the opacity to 0 directly.
                    if (Logo.Opacity <= 0)
                    {
                        LogoTimer.Stop();
                    }
                    else Logo.Opacity -= 0.01;
                }));
            }
            catch
            {
            }
        }


        /// <summary>
        /// Метод кнопки "Сохранить файл"
        /// </summary>
        private void btnSaveFile_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            xmlSaveFile();
        }

        #region Save2xSIMConfigurationToFile
        /// <summary>
        /// Сохранение конфигурации 2xSIM-модема SIMCOM в файл конфигурации
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private Byte Save2xSIMConfigurationToFile(String ConfigurationXMLFileName)
        {
            // A new configuration is filled only from the controls. Fields that no control feeds
            // keep whatever the new object starts with.
            ModemCommandsClass.Modem2xSIMConfiguration Modem2xSIMConfig = new ModemCommandsClass.Modem2xSIMConfiguration();
            try
            {
                Modem2xSIMConfig.PIN1 = expSIMPIN1.Text;
                Modem2xSIMConfig.OPR1 = expSIMOPR1.Text;
                Modem2xSIMConfig.APN1 = expSIMAPN1.Text;
                Modem2xSIMConfig.USR1 = expSIMUSR1.Text;
                Modem2xSIMConfig.PWD1 = expSIMPWD1.Text;

                Modem2xSIMConfig.PIN2 = expSIMPIN2.Text;
                Modem2xSIMConfig.OPR2 = expSIMOPR2.Text;
                Modem2xSIMConfig.APN2 = expSIMAPN2.Text;
                Modem2xSIMConfig.USR2 = expSIMUSR2.Text;
                Modem2xSIMConfig.PWD2 = expSIMPWD2.Text;

                Modem2xSIMConfig.DNS1 = expLANDNS1.Text;
                Modem2xSIMConfig.PRT1 = expLANPRT1.Text;
                Modem2xSIMConfig.DNS2 = expLANDNS2.Text;
                Modem2xSIMConfig.PRT2 = expLANPRT2.Text;
                Modem2xSIMConfig.DNS3 = expLANDNS3.Text;
                Modem2xSIMConfig.PRT3 = expLANPRT3.Text;
                // Checkbox state is stored as the text "1" or "0". IsChecked is nullable, so only
                // true counts as set.
                if (expLANPRTMUX1.IsChecked == true) Modem2xSIMConfig.MUX1 = "1";
                else Modem2xSIMConfig.MUX1 = "0";

                Modem2xSIMConfig.TIMS = expSPEEDTIMS.Text;
                // BAUD holds the list index, not the rate. See SpeedGPRS and SpeedWiFi for what an
                // index means.
                Modem2xSIMConfig.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);
                // Non-GPS models write CGPS as "X". Open2xSIMConfigurationFromFile uses that
                // marker to refuse a file made for the other kind of hardware.
                if (receiverGPS)
                {
                    if (expGPS.IsChecked == true) Modem2xSIMConfig.CGPS = "1";
                    else Modem2xSIMConfig.CGPS = "0";
                    if (exp2G.IsChecked == true) Modem2xSIMConfig.ON2G = "1";
                    else Modem2xSIMConfig.ON2G = "0";
                    if (exp3G.IsChecked == true) Modem2xSIMConfig.ON3G = "1";
                    else Modem2xSIMConfig.ON3G = "0";
                    if (exp4G.IsChecked == true) Modem2xSIMConfig.ON4G = "1";
                    else Modem2xSIMConfig.ON4G = "0";
                    if (expIOT.IsChecked == true) Modem2xSIMConfig.SIOT = "1";
                    else Modem2xSIMConfig.SIOT = "0";
                    if (expSCAN.IsChecked == true) Modem2xSIMConfig.SCAN = "1";
                    else Modem2xSIMConfig.SCAN = "0";
                    if (expCSSL.IsChecked == true) Modem2xSIMConfig.CSSL = "1";
                    else Modem2xSIMConfig.CSSL = "0";
                    // The IoT mode and band masks are packed only for 4G models. Otherwise those
                    // fields keep their initial values.
                    if (model4G) GetCheckExpIOT(out Modem2xSIMConfig.IoTMode, out Modem2xSIMConfig.IoTBand);
                }
                else
                {
                    Modem2xSIMConfig.CGPS = "X";
                }
                Modem2xSIMConfig.UPDM = Convert.ToString(expWIFIUPDM.SelectedIndex);
                Modem2xSIMConfig.UPDP = Convert.ToString(expWIFIUPDP.SelectedIndex);
                // Any non-zero result from the XML writer becomes 33, which xmlSaveFile reports as
                // a write failure. An exception in the steps above falls through to 0.
                if (XML.Save2xSIMConfiguration(ConfigurationXMLFileName, Modem2xSIMConfig) != 0)
                {
                    return 33;
                }
            }
            catch
            {
            }
            return 0;
        }
        #endregion

        #region Save1xSIMConfigurationToFile
        /// <summary>
        /// Сохранение конфигурации 1xSIM-модема SIMCOM в файл конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private Byte Save1xSIMConfigurationToFile(String ConfigurationXMLFileName)
        {
            // The 1xSIM layout has one SIM and one server, so only the first-slot controls are
            // read.
            ModemCommandsClass.Modem1xSIMConfiguration Modem1xSIMConfig = new ModemCommandsClass.Modem1xSIMConfiguration();
            try
            {
                Modem1xSIMConfig.PIN = expSIMPIN1.Text;
                Modem1xSIMConfig.APN = expSIMAPN1.Text;
                Modem1xSIMConfig.USER = expSIMUSR1.Text;
                Modem1xSIMConfig.PASS = expSIMPWD1.Text;

                Modem1xSIMConfig.IP = expLANDNS1.Text;
                Modem1xSIMConfig.PORT = expLANPRT1.Text;

                Modem1xSIMConfig.TIM = expSPEEDTIMS.Text;
                Modem1xSIMConfig.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);

                if (XML.Save1xSIMConfiguration(ConfigurationXMLFileName, Modem1xSIMConfig) != 0)
                {
                    return 33;
                }
            }
            catch
            {
            }
            return 0;
        }
        #endregion

        #region SaveWiFiConfigurationToFile
        /// <summary>
        /// Сохранение конфигурации WOP2803-модема SIMCOM в файл конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private Byte SaveWiFiConfigurationToFile(String ConfigurationXMLFileName)
        {
            ModemCommandsClass.ModemWiFiConfiguration ModemWiFiConfig = new ModemCommandsClass.ModemWiFiConfiguration();
            try
            {
                ModemWiFiConfig.MODE = Convert.ToString(expWIFIMODE.SelectedIndex);
                ModemWiFiConfig.DHCP = Convert.ToString(expWIFIDHCP.SelectedIndex);
                ModemWiFiConfig.DHSV = Convert.ToString(expWIFISRVR.SelectedIndex);
                ModemWiFiConfig.ATWM = Convert.ToString(expWIFIATWM.SelectedIndex);
                ModemWiFiConfig.UPDM = Convert.ToString(expWIFIUPDM.SelectedIndex);
                ModemWiFiConfig.UPDP = Convert.ToString(expWIFIUPDP.SelectedIndex);
                // On version 2 modules, LockOptionsWiFi2 hides the SERV and CLNT combos and blanks
                // their selected item. Their values are therefore taken from the configuration
                // last loaded or read.
                if (VERSION_WIFI != 2)
                {
                    ModemWiFiConfig.SERV = Convert.ToString(expWIFISERV.SelectedIndex);
                    ModemWiFiConfig.CLNT = Convert.ToString(expWIFICLNT.SelectedIndex);
                }
                else
                {
                    ModemWiFiConfig.SERV = ModemWiFiConfiguration.SERV;
                    ModemWiFiConfig.CLNT = ModemWiFiConfiguration.CLNT;
                }
                ModemWiFiConfig.ATWA = expWIFILANATWA.Text;
                ModemWiFiConfig.ATIP = expWIFILANATIP.Text;
                ModemWiFiConfig.ATSN = expWIFILANATSN.Text;
                ModemWiFiConfig.ATGW = expWIFILANATGW.Text;
                ModemWiFiConfig.KWEP = expWIFILANKWEP.Text;
                ModemWiFiConfig.KWPA = expWIFILANKWPA.Text;

                ModemWiFiConfig.DNS1 = expLANDNS1.Text;
                ModemWiFiConfig.PRT1 = expLANPRT1.Text;
                ModemWiFiConfig.DNS2 = expLANDNS2.Text;
                ModemWiFiConfig.PRT2 = expLANPRT2.Text;
                ModemWiFiConfig.DNS3 = expLANDNS3.Text;
                ModemWiFiConfig.PRT3 = expLANPRT3.Text;
                // SRV1 and SRV2 are written for every module version, although their boxes are
                // shown only for version 2.
                ModemWiFiConfig.SRV1 = expLANDNSSRV1.Text;
                ModemWiFiConfig.SRV2 = expLANDNSSRV2.Text;
                ModemWiFiConfig.TIMS = expSPEEDTIMS.Text;
                ModemWiFiConfig.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);

                if (XML.SaveWiFiConfiguration(ConfigurationXMLFileName, ModemWiFiConfig) != 0)
                {
                    return 33;
                }
            }
            catch
            {
            }
            return 0;
        }
        #endregion

        #region SaveISMConfigurationToFile
        /// <summary>
        /// Сохранение конфигурации ISM-868 МГц-модема в файл конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private Byte SaveISMConfigurationToFile(String ConfigurationXMLFileName)
        {
            ModemCommandsClass.ModemISMConfiguration ModemISMConfig = new ModemCommandsClass.ModemISMConfiguration();
            try
            {
                // Only the frequency index is taken from the window. Index 0 stands for 868.7 in
                // FreqList.
                ModemISMConfig.FREQ = Convert.ToString(expFREQ.SelectedIndex);

                if (XML.SaveISMConfiguration(ConfigurationXMLFileName, ModemISMConfig) != 0)
                {
                    return 33;
                }
            }
            catch
            {
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Метод кнопки "Сохранить файл"
        /// </summary>
        private void btnSaveFileRemote_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            xmlSaveFile();
        }

        /// <summary>
        /// Метод кнопки "Открыть файл"
        /// </summary>
        private Byte OpenConfiguration()
        {
            try
            {
                // Cancel returns 2, which ends the retry loop in xmlOpenFile without a message.
                if (OpenDlg.ShowDialog().Value)
                {
                    UInt16 res;
                    String ConfigurationXMLFileName = OpenDlg.FileName;
                    // Each opener loads the file into the stored configuration for the current
                    // model and then fills the panels.
                    switch (ModemModel)
                    {
                        case MODE_1xSIM:
                            {
                                res = Open1xSIMConfigurationFromFile(ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_2xSIM:
                            {
                                res = Open2xSIMConfigurationFromFile(ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_WIFI:
                            {
                                res = OpenWiFiConfigurationFromFile(ConfigurationXMLFileName);
                                break;
                            }
                        case MODE_ISM:
                            {
                                res = OpenISMConfigurationFromFile(ConfigurationXMLFileName);
                                break;
                            }
                        // In auto mode no model is known, so no file is read and 0 is returned.
                        default:
                            {
                                res = 0;
                                break;
                            }
                    }
                    // Codes 34 (read failure) and 35 (wrong kind of file) return 1, which makes
                    // xmlOpenFile show the dialog again. Any other code, including other non-zero
                    // ones, returns 0.
                    if (res == 34)
                    {
                        StatusMessage("Ошибка чтения файла конфигурации!", 2);
                        return 1;
                    }
                    if (res == 35)
                    {
                        StatusMessage("Выбран некорректный файл конфигурации!", 2);
                        return 1;
                    }
                }
                else return 2;
            }
            catch
            {
            }
            return 0;
        }

        #region Open2xSIMConfigurationFromFile
        /// <summary>
        /// Открытие конфигурации 2xSIM-модема SIMCOM из файла конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private UInt16 Open2xSIMConfigurationFromFile(String ConfigurationXMLFileName)
        {
            try
            {
                // The XML reader writes straight into Modem2xSIMConfiguration through the out
                // parameter. Even a file rejected by the marker check below has already replaced
                // the stored configuration.
                StatusCodeF = XML.Open2xSIMConfiguration(ConfigurationXMLFileName, out Modem2xSIMConfiguration);
                if (StatusCodeF != 0)
                {
                    // Codes from the XML reader are passed up unchanged. OpenConfiguration gives
                    // special treatment only to 34 and 35.
                    return StatusCodeF;
                }
                
                expSIM.Visibility = Visibility.Visible;
                expLAN.Visibility = Visibility.Visible;
                expSPEED.Visibility = Visibility.Visible;
                expUPDATE.Visibility = Visibility.Visible;
                // The base-station list and the IoT panel appear only on 4G models.
                if (model4G)
                {
                    expLIST.Visibility = Visibility.Visible;
                    expIOTMODE.Visibility = Visibility.Visible;
                }
                expWIFI.Margin = new Thickness(5, -26, 5, 0);
                expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                // The baud list is cleared and refilled before DisplayConfiguration2xSIM applies
                // the stored index, because the same index means a different rate in each list.
                expSPEEDBAUD.Items.Clear();
                // A non-GPS modem must load a file whose CGPS is the "X" marker, and it gets the
                // GPRS rates. A GPS modem must load a file without that marker, and it gets the
                // faster list.
                if (!receiverGPS)
                {
                    if (Modem2xSIMConfiguration.CGPS != "X")
                    {
                        StatusMessage("Выбран некорректный файл конфигурации!", 2);
                        return 35;
                    }
                    for (int i = 0; i < SpeedGPRS.Length; i++)
                    {
                        expSPEEDBAUD.Items.Add(SpeedGPRS[i]);
                    }
                }
                else
                {
                    if (Modem2xSIMConfiguration.CGPS == "X")
                    {
                        StatusMessage("Выбран некорректный файл конфигурации!", 2);
                        return 35;
                    }
                    for (int i = 0; i < SpeedWiFi.Length; i++)
                    {
                        expSPEEDBAUD.Items.Add(SpeedWiFi[i]);
                    }
                }
                DisplayConfiguration2xSIM();
            }
            catch
            {
                // Any exception while loading or displaying is reported as 34, a read failure.
                return 34;
            }
            // This flag on the command layer is set only after a complete and accepted load.
            CMD.LoadConfigFile = true;
            return 0;
        }
        #endregion

        #region OpenWiFiConfigurationFromFile
        /// <summary>
        /// Открытие конфигурации WOP-модема SIMCOM из файла конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private UInt16 OpenWiFiConfigurationFromFile(String ConfigurationXMLFileName)
        {
            try
            {
                StatusCodeF = XML.OpenWiFiConfiguration(ConfigurationXMLFileName, out ModemWiFiConfiguration);
                if (StatusCodeF != 0)
                {
                    return StatusCodeF;
                }
               
                expLAN.Visibility = Visibility.Visible;
                expSPEED.Visibility = Visibility.Visible;
                expWIFI.Visibility = Visibility.Visible;
                expWIFILAN.Visibility = Visibility.Visible;
                expUPDATE.Visibility = Visibility.Visible;
                // The SIM panel is pulled up by a top margin of -26. The Wi-Fi configuration
                // carries no SIM fields.
                expSIM.Margin = new Thickness(5, -26, 5, 0);
                expSPEEDBAUD.Items.Clear();
                for (int i = 0; i < SpeedWiFi.Length; i++)
                {
                    expSPEEDBAUD.Items.Add(SpeedWiFi[i]);
                }

                DisplayConfigurationWiFi();
                // The Wi-Fi selection handlers are enabled only after the controls are filled. The
                // selections made by DisplayConfigurationWiFi therefore do not toggle any fields.
                DownloadData = true;
                // Moving the mode index away and back raises SelectionChanged while DownloadData
                // is true, so the dependent fields are enabled or disabled for the loaded mode and
                // the final index is unchanged. From index 0 it steps to 1 and back; from any
                // other index it steps down and back.
                if (expWIFIMODE.SelectedIndex == 0)
                {
                    expWIFIMODE.SelectedIndex += 1;
                    expWIFIMODE.SelectedIndex -= 1;
                }
                else
                {
                    expWIFIMODE.SelectedIndex -= 1;
                    expWIFIMODE.SelectedIndex += 1;
                }
            }
            catch
            {
                return 34;
            }
            CMD.LoadConfigFile = true;
            return 0;
        }
        #endregion

        #region OpenISMConfigurationFromFile
        /// <summary>
        /// Открытие конфигурации ISM-868 МГц-модема SIMCOM из файла конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private UInt16 OpenISMConfigurationFromFile(String ConfigurationXMLFileName)
        {
            try
            {
                StatusCodeF = XML.OpenISMConfiguration(ConfigurationXMLFileName, out ModemISMConfiguration);
                if (StatusCodeF != 0)
                {
                    return StatusCodeF;
                }

                // Every other panel is pulled up by a top margin of -26, and only the ISM panel is
                // made visible.
                expLAN.Margin = new Thickness(5, -26, 5, 0);
                expSPEED.Margin = new Thickness(5, -26, 5, 0);
                expWIFI.Margin = new Thickness(5, -26, 5, 0);
                expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                expUPDATE.Margin = new Thickness(5, -26, 5, 0);
                expSIM.Margin = new Thickness(5, -26, 5, 0);
                expLIST.Margin = new Thickness(5, -26, 5, 0);
                expIOTMODE.Margin = new Thickness(5, -26, 5, 0);
                expISM.Visibility = Visibility.Visible;
                // The frequency list is refilled before DisplayConfigurationISM applies the stored
                // index.
                expFREQ.Items.Clear();
                for (int i = 0; i < FreqList.Length; i++)
                {
                    expFREQ.Items.Add(FreqList[i]);
                }

                DisplayConfigurationISM();
                DownloadData = true;
            }
            catch
            {
                return 34;
            }
            CMD.LoadConfigFile = true;
            return 0;
        }
        #endregion

        #region Open1xSIMConfigurationFromFile
        /// <summary>
        /// Открытие конфигурации 1xSIM-модема SIMCOM из файла конфигурации XML
        /// </summary>
        /// <param name="ConfigurationXMLFileName">Имя файла конфигурации</param>
        /// <returns>Код ошибки</returns>
        private UInt16 Open1xSIMConfigurationFromFile(String ConfigurationXMLFileName)
        {
            try
            {
                StatusCodeF = XML.Open1xSIMConfiguration(ConfigurationXMLFileName, out Modem1xSIMConfiguration);
                if (StatusCodeF != 0)
                {
                    return StatusCodeF;
                }

                // The layout matches the 1xSIM branch of UpModemConfig: the second SIM tab is
                // disabled, the info panel moves to a top margin of 60, and the GPRS baud list is
                // loaded.
                expSIM.IsExpanded = true;
                expSIM.Visibility = Visibility.Visible;
                expLAN.Visibility = Visibility.Visible;
                expSPEED.Visibility = Visibility.Visible;
                tabSIM2.IsEnabled = false;
                expInfo.Margin = new Thickness(5, 60, 5, 0);
                expWIFI.Margin = new Thickness(5, -26, 5, 0);
                expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                expSPEEDBAUD.Items.Clear();
                for (int i = 0; i < SpeedGPRS.Length; i++)
                {
                    expSPEEDBAUD.Items.Add(SpeedGPRS[i]);
                }
                DisplayConfiguration1xSIM();
            }
            catch
            {
                return 34;
            }
            // Unlike the other openers, this one does not set CMD.LoadConfigFile.
            return 0;
        }
        #endregion
          
        #region SetConnectionWithModem

        /// <summary>
        /// Метод кнопки "Подключить"
        /// </summary>
        private void btnConnectModem_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            try
            {
                // With no serial ports listed, there is nothing to scan or open.
                if (ComboBoxCOMPort.Items.Count == 0)
                {
                    StatusMessage("COM-порт не найден!", 2);
                    return;
                }
                // The chosen port is read on the UI thread. In auto mode FindModem replaces it
                // with the port where a modem was found.
                MODEM_PORT = ComboBoxCOMPort.Text;
                HideExp();
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    LogoTimer.Stop();
                    CheckPortTimer.Stop();

                    Logo.Opacity = 0;
                }));

                // Searching and connecting run on a worker thread, and that thread queues its
                // status and control updates back through the Dispatcher.
                Thread t = new Thread(FindModem);
                t.Start();
                btnConnectModem.IsEnabled = false;
                StatusMessage("Поиск модема...", 1);
                // In auto mode the bar runs 100 steps of 150 ms, about 15 seconds, which matches
                // the longest wait in FindModem of 300 × 50 ms. This call runs on the UI thread.
                if (ModemModel == MODE_AUTO) ProgressBarRefresh(150);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Подключение к модему выбранного типа
        /// </summary>
        /// <param name="MODEM_PORT">COM-порт</param>
        /// <returns>0 - выполнено, 1 - COM-порт недоступен, 31/32 - обнаружен модем другого типа</returns>
        private Byte ConnectModem(String MODEM_PORT)
        {
            // This value is passed as the last argument of each reopen call. It is flipped before
            // every reopen, so repeated attempts alternate between 0 and 1.
            Byte dtrRts;
            Boolean powerMessage;
            Int32 attempt, retry;
            try
            {
                // The flag makes sure the power prompt is queued at most once per call.
                powerMessage = false;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    StatusMessage("Подключение...", 1);
                }));
                // All four branches follow the same pattern. They close an open port, open the
                // port for this model, and then make up to 5 attempts. Each attempt is a burst of
                // handshake retries, and the port is reopened between attempts.
                switch (ModemModel)
                {
                    case MODE_1xSIM:
                        {
                            // The 1xSIM branch closes the port without first leaving configuration
                            // mode, unlike the other three branches.
                            if (ModemConnected)
                            {
                                CloseCOMPort();
                                Thread.Sleep(200);
                                ModemConnected = false;
                            }
                            // The port opens at 115200 baud with 8 data bits and 1 stop bit. 1xSIM
                            // and 2xSIM open with 0 as the last argument, while Wi-Fi and ISM open
                            // with 1.
                            if (CMD.InitCOMPortModem1xSIM(MODEM_PORT, 115200, 8, 1, 0) != 0)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    StatusMessage("COM-порт недоступен!", 2);
                                    ComboBoxCOMPort.IsEnabled = true;
                                    ComboBoxModel.IsEnabled = true;
                                }));
                                return 1;
                            }
                            // A short pause follows the port opening, before the first exchange.
                            Thread.Sleep(50);
                            // When the 1xSIM modem already answers, the handshake loop is skipped
                            // entirely.
                            if (CMD.CheckConnect1xSIM())
                            {
                                ProgressBarRefresh(1);
                                break;
                            }
                            dtrRts = 1;
                            // 1xSIM allows 20 handshake retries per attempt and the other models
                            // allow 10. That gives at most 100 tries in total here and 50 in the
                            // other branches.
                            for (attempt = 0; attempt < 5; attempt++)
                            {
                                ProgressBarRefresh(1);
                                for (retry = 0; retry < 20; retry++)
                                {
                                    StatusCodeF = CMD.ConfigurationMode(ModemModel, true);
                                    if (StatusCodeF == 0) break;
                                }
                                if (StatusCodeF == 0) break;

                                // The port is reopened with the toggled value, so the first reopen
                                // uses 0, the next one 1, and so on.
                                CloseCOMPort();
                                Thread.Sleep(50);
                                dtrRts = (dtrRts == 0) ? (Byte)1 : (Byte)0;
                                CMD.InitCOMPortModem1xSIM(MODEM_PORT, 115200, 8, 1, dtrRts);
                                // After the first failed round, the user is asked once to power
                                // the modem.
                                if (!powerMessage)
                                {
                                    powerMessage = true;
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        StatusMessage("Включите питание модема", 1);
                                    }));
                                }
                            }
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            if (ModemConnected)
                            {
                                CMD.ConfigurationMode(ModemModel, false);
                                CloseCOMPort();
                                Thread.Sleep(200);
                                ModemConnected = false;
                            }
                            if (CMD.InitCOMPortModem2xSIM(MODEM_PORT, 115200, 8, 1, 0) != 0)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    StatusMessage("COM-порт недоступен!", 2);
                                    ComboBoxCOMPort.IsEnabled = true;
                                    ComboBoxModel.IsEnabled = true;
                                }));
                                return 1;
                            }
                            Thread.Sleep(50);
                            dtrRts = 1;
                            for (attempt = 0; attempt < 5; attempt++)
                            {
                                ProgressBarRefresh(1);
                                for (retry = 0; retry < 10; retry++)
                                {
                                    StatusCodeF = CMD.ConfigurationMode(ModemModel, true);
                                    // When a 2xSIM handshake ends with 288, 32 is returned at
                                    // once. ReConnect maps 32 to the Wi-Fi mode and connects
                                    // again.
                                    if (StatusCodeF == 288) return 32;
                                    if (StatusCodeF == 0) break;
                                }
                                if (StatusCodeF == 0) break;

                                CloseCOMPort();
                                Thread.Sleep(50);
                                dtrRts = (dtrRts == 0) ? (Byte)1 : (Byte)0;
                                CMD.InitCOMPortModem2xSIM(MODEM_PORT, 115200, 8, 1, dtrRts);
                                if (!powerMessage)
                                {
                                    powerMessage = true;
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        StatusMessage("Включите питание модема", 1);
                                    }));
                                }
                            }
                            break;
                        }
                    case MODE_WIFI:
                        {
                            if (ModemConnected)
                            {
                                CMD.ConfigurationMode(ModemModel, false);
                                CloseCOMPort();
                                Thread.Sleep(200);
                                // The two sleeps add up to a 250 ms pause between closing and
                                // reopening.
                                Thread.Sleep(50);
                                ModemConnected = false;
                            }
                            if (CMD.InitCOMPortModemWiFi(MODEM_PORT, 115200, 8, 1, 1) != 0)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    StatusMessage("COM-порт недоступен!", 2);
                                    ComboBoxCOMPort.IsEnabled = true;
                                    ComboBoxModel.IsEnabled = true;
                                }));
                                return 1;
                            }
                            Thread.Sleep(50);
                            dtrRts = 1;
                            for (attempt = 0; attempt < 5; attempt++)
                            {
                                ProgressBarRefresh(1);
                                for (retry = 0; retry < 10; retry++)
                                {
                                    StatusCodeF = CMD.ConfigurationMode(ModemModel, true);
                                    // When a Wi-Fi handshake ends with 287, 31 is returned, and
                                    // ReConnect maps 31 to the 2xSIM mode.
                                    if (StatusCodeF == 287) return 31;
                                    if (StatusCodeF == 0) break;
                                }
                                if (StatusCodeF == 0) break;

                                CloseCOMPort();
                                Thread.Sleep(50);
                                dtrRts = (dtrRts == 0) ? (Byte)1 : (Byte)0;
                                CMD.InitCOMPortModemWiFi(MODEM_PORT, 115200, 8, 1, dtrRts);
                                if (!powerMessage)
                                {
                                    powerMessage = true;
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        StatusMessage("Включите питание модема", 1);
                                    }));
                                }
                            }
                            break;
                        }
                    case MODE_ISM:
                        {
                            if (ModemConnected)
                            {
                                CMD.ConfigurationMode(ModemModel, false);
                                CloseCOMPort();
                                Thread.Sleep(200);
                                Thread.Sleep(50);
                                ModemConnected = false;
                            }
                            if (CMD.InitCOMPortModemISM(MODEM_PORT, 115200, 8, 1, 1) != 0)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    StatusMessage("COM-порт недоступен!", 2);
                                    ComboBoxCOMPort.IsEnabled = true;
                                    ComboBoxModel.IsEnabled = true;
                                }));
                                return 1;
                            }
                            Thread.Sleep(50);
                            dtrRts = 1;
                            for (attempt = 0; attempt < 5; attempt++)
                            {
                                ProgressBarRefresh(1);
                                for (retry = 0; retry < 10; retry++)
                                {
                                    StatusCodeF = CMD.ConfigurationMode(ModemModel, true);
                                    // The ISM branch uses the same check, so a result of 287 here
                                    // also leads ReConnect to the 2xSIM mode.
                                    if (StatusCodeF == 287) return 31;
                                    if (StatusCodeF == 0) break;
                                }
                                if (StatusCodeF == 0) break;

                                CloseCOMPort();
                                Thread.Sleep(50);
                                dtrRts = (dtrRts == 0) ? (Byte)1 : (Byte)0;
                                CMD.InitCOMPortModemISM(MODEM_PORT, 115200, 8, 1, dtrRts);
                                if (!powerMessage)
                                {
                                    powerMessage = true;
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        StatusMessage("Включите питание модема", 1);
                                    }));
                                }
                            }
                            break;
                        }
                }

                // The connect button is enabled again whatever the outcome.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    btnConnectModem.IsEnabled = true;
                }));
                // After a failure the model list is unlocked. The port list is unlocked too,
                // except in auto mode, where the search chooses the port.
                if (StatusCodeF != 0)
                {
                    ComboBoxModel.IsEnabled = true;
                    if (ComboBoxModel.SelectedIndex != MODE_AUTO)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            ComboBoxCOMPort.IsEnabled = true;
                        }));
                    }
                }
                // 262 is treated as no modem answering. The port is closed, port polling resumes,
                // and 0 is returned so that callers add no port-unavailable message.
                if (StatusCodeF == 262)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        StatusMessage("Модем не обнаружен", 2);
                    }));
                    CloseCOMPort();
                    CheckPortTimer.Start();
                    return 0;
                }
                // Any other failure is shown through the 16-bit ErrorLog overload. The method then
                // returns 1, which callers report as an unavailable port.
                if (StatusCodeF != 0)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        ErrorLog(StatusCodeF);
                    }));
                    CloseCOMPort();
                    return 1;
                }
                // On success the requisites are read and shown before the connected flag is set.
                GetInfo();
                ModemConnected = true;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    StatusMessage("Модем подключен", 0);
                }));
            }
            catch
            {
                // An exception only restores the three controls. 0 is returned, so callers show
                // nothing further.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    btnConnectModem.IsEnabled = true;
                    ComboBoxCOMPort.IsEnabled = true;
                    ComboBoxModel.IsEnabled = true;
                }));
            }
            return 0;
        }

        /// <summary>
        /// Повторное подключение при обнаружении модема другого типа
        /// </summary>
        /// <param name="res">Код обнаруженного модуля</param>
        private void ReConnect(Byte res)
        {
            try
            {
                // The code returned by ConnectModem is mapped to the model to try next: 31 to
                // 2xSIM, 32 to Wi-Fi and 38 to ISM. Any other value keeps the current model.
                switch (res)
                {
                    case 31:
                        {
                            ModemModel = MODE_2xSIM;
                            break;
                        }
                    case 32:
                        {
                            ModemModel = MODE_WIFI;
                            break;
                        }
                    case 38:
                        {
                            ModemModel = MODE_ISM;
                            break;
                        }
                }
                // The new model gets a single try, and a second mismatch code is not followed up
                // here.
                res = ConnectModem(MODEM_PORT);
                // 1 covers both a port that cannot be opened and a failed handshake, and here it
                // is shown as an unavailable port.
                if (res == 1)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        StatusMessage("COM-порт недоступен!", 2);
                        ComboBoxModel.IsEnabled = true;
                        btnConnectModem.IsEnabled = true;
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Поиск модема на COM-портах и подключение к нему
        /// </summary>
        private void FindModem()
        {
            try
            {
                // The lock is set on this worker thread and released at the end, while the actual
                // connection is queued to the UI thread.
                lockOperations = true;
                if (ModemModel == MODE_AUTO)
                {
                    Byte foundModel = 0;
                    Int32 index = -1;
                    // ModemList is resized to one slot per listed port. SearchComplete is resized
                    // to a single element and reset to false before the finders start.
                    Array.Resize(ref ModemList, ComboBoxCOMPort.Items.Count);
                    Array.Resize(ref SearchComplete, 1);
                    SearchComplete[0] = false;
                    for (int i = 0; i < ComboBoxCOMPort.Items.Count; i++)
                    {
                        // 255 marks a port that has not reported yet. Each finder writes its
                        // result into slot i of the shared ModemList.
                        ModemList[i] = 255;
                        // Each finder receives its port name, its slot number, both shared arrays,
                        // the address and function bytes, and the automatic-search flag. The
                        // instance itself is not kept.
                        ThreadFind_Class finder = new ThreadFind_Class(ComPorts[i], (Byte)i, ModemList, SearchComplete, Addr, Func, AutoFindWismo);
                    }

                    // The wait lasts until a finder sets SearchComplete[0] or until 300 polls of
                    // 50 ms have passed, about 15 seconds.
                    Int32 wait = 300;
                    while (!SearchComplete[0] && wait > 0)
                    {
                        Thread.Sleep(50);
                        wait--;
                    }

                    // The last port whose slot holds a value other than 0 and 255 is picked, and
                    // that value is used directly as the mode code. With slots {255, 0, 2}, port
                    // index 2 wins and ModemModel becomes MODE_2xSIM.
                    for (int i = 0; i < ComboBoxCOMPort.Items.Count; i++)
                    {
                        if (ModemList[i] > 0 && ModemList[i] != 255)
                        {
                            index = i;
                            foundModel = ModemList[i];
                        }
                    }

                    if (index >= 0)
                    {
                        // ComPorts and the combo box share indexes, so one index selects both the
                        // port name and the visible item.
                        MODEM_PORT = ComPorts[index];
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            ComboBoxCOMPort.SelectedIndex = index;
                        }));
                        ModemModel = foundModel;
                        // A short pause follows before the connect is queued below.
                        Thread.Sleep(300);
                    }
                    else
                    {
                        // When nothing is found, the status and port polling are restored and the
                        // method ends before any connect.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            StatusMessage("Модем не обнаружен", 2);
                            CloseCOMPort();
                            btnConnectModem.IsEnabled = true;
                            CheckPortTimer.Start();
                        }));
                        lockOperations = false;
                        return;
                    }
                }
                else
                {
                    // In manual mode the port name is read on the UI thread. That work is queued
                    // ahead of the connect below at the same priority, so it runs first.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        MODEM_PORT = ComboBoxCOMPort.Text;
                    }));
                }

                // ConnectModem runs on the UI thread. A result above 1 is a mismatch code handed
                // to ReConnect, and 1 means a port or handshake failure.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    Byte res = ConnectModem(MODEM_PORT);
                    if (res > 1)
                    {
                        ReConnect(res);
                    }
                    if (res == 1)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            StatusMessage("COM-порт недоступен!", 2);
                            btnConnectModem.IsEnabled = true;
                        }));
                    }
                }));
            }
            catch
            {
                lockOperations = false;
            }
            // This step is queued after the connect and runs whether or not the connection
            // succeeded. It greys out the remote-mode button and calls GetInfo again after the
            // call made inside ConnectModem.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                btnRemoteConnect.IsEnabled = false;
                btnRemoteConnect.Opacity = 0.4;
                GetInfo();
            }));
            lockOperations = false;
        }

        /// <summary>
        /// Чтение реквизитов модема и обновление ИУ
        /// </summary>
        private void GetInfo()
        {
            // GetInfo writes controls directly, so it must run on the UI thread. Callers on worker
            // threads queue it through the Dispatcher.
            try
            {
                Int32 i;
                switch (ModemModel)
                {
                    // The 1xSIM branch reads no requisites and only enables reading the modem and
                    // opening files.
                    case MODE_1xSIM:
                        {
                            btnUpModem.IsEnabled = true;
                            imgUpModem.Opacity = 1;
                            btnOpenFile.IsEnabled = true;
                            imgOpenFile.Opacity = 1;
                            ComboBoxModel.SelectedIndex = MODE_1xSIM;
                            ComboBoxModel.IsEnabled = false;
                            ComboBoxCOMPort.IsEnabled = false;
                            StatusMessage("Модем подключен", 0);
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            // In local mode a dropped link is reopened first. In remote mode the
                            // existing server link is used as it is.
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnect2xSIM()) ConnectModem(MODEM_PORT);
                            }
                            // The requisites are read up to three times, and StatusCodeF keeps the
                            // result of the last try.
                            for (i = 0; i < 3; i++)
                            {
                                StatusCodeF = CMD.GetModemRequisitesInfo(ModemModel, ref ModemInfo);
                                if (StatusCodeF == 0) break;
                            }
                            if (StatusCodeF != 0)
                            {
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            // An empty make name counts as a failure and is reported as 256.
                            // ErrorLog splits 256 into application code 1 and device code 0, so
                            // only the first application message is shown.
                            if (ModemInfo.nameMake == "")
                            {
                                StatusCodeF = 256;
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            // The info panel is filled here. CheckGPS and Check4G later read
                            // ModemInfo.nameMake from the value stored by this read.
                            DisplayInfo(ModemInfo);
                            expInfo.Visibility = Visibility.Visible;
                            expInfo.IsExpanded = true;
                            btnUpModem.IsEnabled = true;
                            btnOpenFile.IsEnabled = true;
                            imgOpenFile.Opacity = 1;
                            imgUpModem.Opacity = 1;
                            btnUpModemRemote.IsEnabled = true;
                            btnOpenFileRemote.IsEnabled = true;
                            imgOpenFileRemote.Opacity = 1;
                            imgUpModemRemote.Opacity = 1;
                            ComboBoxModel.SelectedIndex = MODE_2xSIM;
                            ComboBoxModel.IsEnabled = false;
                            ComboBoxCOMPort.IsEnabled = false;
                            StatusMessage("Модем подключен", 0);
                            break;
                        }
                    case MODE_WIFI:
                        {
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnectWiFi()) ConnectModem(MODEM_PORT);
                            }
                            for (i = 0; i < 3; i++)
                            {
                                StatusCodeF = CMD.GetModemRequisitesInfo(ModemModel, ref ModemInfo);
                                if (StatusCodeF == 0) break;
                            }
                            if (StatusCodeF != 0)
                            {
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            if (ModemInfo.nameMake == "")
                            {
                                StatusCodeF = 256;
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            DisplayInfo(ModemInfo);
                            expInfo.Visibility = Visibility.Visible;
                            expInfo.IsExpanded = true;
                            btnUpModem.IsEnabled = true;
                            imgUpModem.Opacity = 1;
                            btnOpenFile.IsEnabled = true;
                            imgOpenFile.Opacity = 1;
                            btnUpModemRemote.IsEnabled = true;
                            btnOpenFileRemote.IsEnabled = true;
                            imgOpenFileRemote.Opacity = 1;
                            imgUpModemRemote.Opacity = 1;
                            ComboBoxModel.SelectedIndex = MODE_WIFI;
                            ComboBoxModel.IsEnabled = false;
                            ComboBoxCOMPort.IsEnabled = false;
                            StatusMessage("Модем подключен", 0);
                            // Only the first character of the application version is kept and
                            // parsed, so "2.10" gives VERSION_WIFI 2. A non-digit first character
                            // makes the conversion throw, and the outer catch ends GetInfo.
                            string version = ModemInfo.verApplication;
                            version = version.Remove(1);
                            VERSION_WIFI = Convert.ToByte(version);
                            break;
                        }
                    case MODE_ISM:
                        {
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnectISM()) ConnectModem(MODEM_PORT);
                            }
                            for (i = 0; i < 3; i++)
                            {
                                StatusCodeF = CMD.GetModemRequisitesInfo(ModemModel, ref ModemInfo);
                                if (StatusCodeF == 0) break;
                            }
                            if (StatusCodeF != 0)
                            {
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            if (ModemInfo.nameMake == "")
                            {
                                StatusCodeF = 256;
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            DisplayInfo(ModemInfo);
                            expInfo.Visibility = Visibility.Visible;
                            expInfo.IsExpanded = true;
                            btnUpModem.IsEnabled = true;
                            imgUpModem.Opacity = 1;
                            btnOpenFile.IsEnabled = true;
                            imgOpenFile.Opacity = 1;
                            btnUpModemRemote.IsEnabled = true;
                            btnOpenFileRemote.IsEnabled = true;
                            imgOpenFileRemote.Opacity = 1;
                            imgUpModemRemote.Opacity = 1;
                            ComboBoxModel.SelectedIndex = MODE_ISM;
                            ComboBoxModel.IsEnabled = false;
                            ComboBoxCOMPort.IsEnabled = false;
                            StatusMessage("Модем подключен", 0);
                            break;
                        }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Метод кнопки "Считать"
        /// </summary>
        private void btnUpModem_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            // The local read runs on the UI thread. The remote button runs the same method on a
            // worker thread.
            UpModemConfig();
        }

        /// <summary>
        /// Метод кнопки "Записать"
        /// </summary>
        private void btnDownModem_Click(object sender, RoutedEventArgs e)
        {
            if (lockOperations) return;
            // The edited fields are collected first, because the 2xSIM, Wi-Fi and ISM writers send
            // the stored configuration rather than reading the controls.
            switch (ModemModel)
            {
                case MODE_2xSIM:
                    {
                        GetConfigurationFromExpander2xSIM();
                        break;
                    }
                case MODE_WIFI:
                    {
                        GetConfigurationFromExpanderWiFi();
                        break;
                    }      
                case MODE_ISM:
                    {
                        GetConfigurationFromExpanderISM();
                        break;
                    }
            }
            DownModemConfig();
        }      

        #region DisplayInfo
        /// <summary>
        /// Обновление ИУ Информация о модеме SIMCOM
        /// </summary>
        /// <param name="ModemInfo"></param>
        private void DisplayInfo(ModemCommandsClass.ModemInfo ModemInfo)
        {
            try
            {
                LabelInfoV2.Content = ModemInfo.nameMake;
                LabelInfoV4.Content = ModemInfo.verLoader;
                LabelInfoV5.Content = ModemInfo.verApplication;
                LabelInfoV6.Content = ModemInfo.dateRecord;
                LabelInfoV7.Content = ModemInfo.dateConfig;
            }
            catch
            {
            }
        }
        #endregion

        #region DisplayConfiguration
        /// <summary>
        /// Обновление ИУ конфигурацией 2xSIM-модема SIMCOM
        /// </summary>
        private void DisplayConfiguration2xSIM()
        {
            try
            {
                // The capability flags are refreshed from the modem name before any of the
                // branches below.
                CheckGPS();
                Check4G();
                ModemCommandsClass.Modem2xSIMConfiguration config = Modem2xSIMConfiguration;
                lexpLANPRTMUX1.Visibility = Visibility.Visible;
                expLANPRTMUX1.Visibility = Visibility.Visible;
                expSIMPIN1.Text = config.PIN1;
                expSIMOPR1.Text = config.OPR1;
                expSIMAPN1.Text = config.APN1;
                expSIMUSR1.Text = config.USR1;
                expSIMPWD1.Text = config.PWD1;
                expSIMPIN2.Text = config.PIN2;
                expSIMOPR2.Text = config.OPR2;
                expSIMAPN2.Text = config.APN2;
                expSIMUSR2.Text = config.USR2;
                expSIMPWD2.Text = config.PWD2;
                // On 4G models the base-station list is filled and the operator fields are
                // editable. Otherwise those fields are disabled.
                if (model4G) 
                {
                    ShowBaseStation();
                    expSIMOPR1.IsEnabled = true;
                    expSIMOPR2.IsEnabled = true;
                }
                else
                {
                    expSIMOPR1.IsEnabled = false;
                    expSIMOPR2.IsEnabled = false;
                }
                expLANDNS1.Text = config.DNS1;
                expLANPRT1.Text = config.PRT1;
                expLANDNS2.Text = config.DNS2;
                expLANPRT2.Text = config.PRT2;
                expLANDNS3.Text = config.DNS3;
                expLANPRT3.Text = config.PRT3;
                if (config.MUX1 == "1") expLANPRTMUX1.IsChecked = true;
                else expLANPRTMUX1.IsChecked = false;
                expSPEEDTIMS.Text = config.TIMS;
                // The stored text is converted to a list index, so the baud list must already
                // match the kind of hardware.
                expSPEEDBAUD.SelectedIndex = Convert.ToByte(config.BAUD);
                if (receiverGPS)
                {
                    expGPS.Visibility = Visibility.Visible;
                    lexpGPS.Visibility = Visibility.Visible;
                    exp2G.Visibility = Visibility.Visible;
                    lexp2G.Visibility = Visibility.Visible;
                    exp3G.Visibility = Visibility.Visible;
                    lexp3G.Visibility = Visibility.Visible;
                    // 3G is enabled here for GPS models and then locked again for 4G models.
                    exp3G.IsEnabled = true;
                    if (model4G)
                    {
                        exp4G.Visibility = Visibility.Visible;
                        lexp4G.Visibility = Visibility.Visible;
                        expIOT.Visibility = Visibility.Visible;
                        lexpIOT.Visibility = Visibility.Visible;
                        expSCAN.Visibility = Visibility.Visible;
                        lexpSCAN.Visibility = Visibility.Visible;
                        expCSSL.Visibility = Visibility.Visible;
                        lexpCSSL.Visibility = Visibility.Visible;
                        exp3G.IsEnabled = false;
                        // The IoT mode and band bit masks are unpacked into their checkboxes.
                        SetCheckExpIOT(config.IoTMode, config.IoTBand);
                    }
                    if (config.CGPS == "1") expGPS.IsChecked = true;
                    else expGPS.IsChecked = false;
                    if (config.ON2G == "1") exp2G.IsChecked = true;
                    else exp2G.IsChecked = false;
                    // On 4G models the 3G box is always shown unchecked, whatever the
                    // configuration says.
                    if (config.ON3G == "1" && !model4G) exp3G.IsChecked = true;
                    else exp3G.IsChecked = false;
                    if (config.ON4G == "1") exp4G.IsChecked = true;
                    else exp4G.IsChecked = false;
                    if (config.SIOT == "1") expIOT.IsChecked = true;
                    else expIOT.IsChecked = false;
                    if (config.SCAN == "1") expSCAN.IsChecked = true;
                    else expSCAN.IsChecked = false;
                    if (config.CSSL == "1") expCSSL.IsChecked = true;
                    else expCSSL.IsChecked = false;
                }
                else
                {
                    expGPS.Visibility = Visibility.Hidden;
                    lexpGPS.Visibility = Visibility.Hidden;
                    exp2G.Visibility = Visibility.Hidden;
                    lexp2G.Visibility = Visibility.Hidden;
                    exp3G.Visibility = Visibility.Hidden;
                    lexp3G.Visibility = Visibility.Hidden;
                    exp4G.Visibility = Visibility.Hidden;
                    lexp4G.Visibility = Visibility.Hidden;
                    expIOT.Visibility = Visibility.Hidden;
                    lexpIOT.Visibility = Visibility.Hidden;
                    expSCAN.Visibility = Visibility.Hidden;
                    lexpSCAN.Visibility = Visibility.Hidden;
                    expCSSL.Visibility = Visibility.Hidden;
                    lexpCSSL.Visibility = Visibility.Hidden;
                    // Without GPS hardware these options are blanked in both the stored
                    // configuration and the local copy. GetConfigurationFromExpander2xSIM then
                    // carries the blanks into a write, because it does not collect these fields
                    // for such models.
                    Modem2xSIMConfiguration.CGPS = "";
                    config.CGPS = "";
                    Modem2xSIMConfiguration.ON2G = "";
                    config.ON2G = "";
                    Modem2xSIMConfiguration.ON3G = "";
                    config.ON3G = "";
                    Modem2xSIMConfiguration.ON4G = "";
                    config.ON4G = "";
                    Modem2xSIMConfiguration.SIOT = "";
                    config.SIOT = "";
                    Modem2xSIMConfiguration.SCAN = "";
                    config.SCAN = "";
                    Modem2xSIMConfiguration.CSSL = "";
                    config.CSSL = "";
                }
                // A missing or non-numeric update value makes the conversion throw, which leaves
                // the current selection in place.
                try
                {
                    expWIFIUPDM.SelectedIndex = Convert.ToByte(config.UPDM);
                }
                catch
                {
                }
                try
                {
                    expWIFIUPDP.SelectedIndex = Convert.ToByte(config.UPDP);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Обновление ИУ конфигурацией 1xSIM-модема SIMCOM
        /// </summary>
        private void DisplayConfiguration1xSIM()
        {
            try
            {
                ModemCommandsClass.Modem1xSIMConfiguration config = Modem1xSIMConfiguration;
                expSIMPIN1.Text = config.PIN;
                // The 1xSIM configuration has no operator field, so the box is cleared.
                expSIMOPR1.Text = "";
                expSIMAPN1.Text = config.APN;
                expSIMUSR1.Text = config.USER;
                expSIMPWD1.Text = config.PASS;
                expLANDNS1.Text = config.IP;
                expLANPRT1.Text = config.PORT;
                // Only the first server pair applies to 1xSIM, so the second and third pairs are
                // disabled.
                expLANDNS2.IsEnabled = false;
                expLANPRT2.IsEnabled = false;
                expLANDNS3.IsEnabled = false;
                expLANPRT3.IsEnabled = false;
                expSPEEDTIMS.Text = config.TIM;
                expSPEEDBAUD.SelectedIndex = Convert.ToByte(config.BAUD);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Обновление ИУ конфигурацией WiFi-модема SIMCOM
        /// </summary>
        private void DisplayConfigurationWiFi()
        {
            try
            {
                ModemCommandsClass.ModemWiFiConfiguration config = ModemWiFiConfiguration;
                // The MUX option belongs to the 2xSIM layout and is hidden here.
                lexpLANPRTMUX1.Visibility = Visibility.Hidden;
                expLANPRTMUX1.Visibility = Visibility.Hidden;
                
                // Each selection is set in its own try block, so one bad value does not stop the
                // remaining fields from loading.
                try
                {
                    expWIFIMODE.SelectedIndex = Convert.ToByte(config.MODE);
                }
                catch
                {
                }
                try
                {
                    expWIFIDHCP.SelectedIndex = Convert.ToByte(config.DHCP);
                }
                catch
                {
                }
                try
                {
                    expWIFISRVR.SelectedIndex = Convert.ToByte(config.DHSV);
                }
                catch
                {
                }
                try
                {
                    expWIFIATWM.SelectedIndex = Convert.ToByte(config.ATWM);
                }
                catch
                {
                }
                try
                {
                    expWIFISERV.SelectedIndex = Convert.ToByte(config.SERV);
                }
                catch
                {
                }
                try
                {
                    expWIFICLNT.SelectedIndex = Convert.ToByte(config.CLNT);
                }
                catch
                {
                }
                try
                {
                    expWIFIUPDM.SelectedIndex = Convert.ToByte(config.UPDM);
                }
                catch
                {
                }
                try
                {
                    expWIFIUPDP.SelectedIndex = Convert.ToByte(config.UPDP);
                }
                catch
                {
                }
                expWIFILANATWA.Text = config.ATWA;
                expWIFILANATIP.Text = config.ATIP;
                expWIFILANATSN.Text = config.ATSN;
                expWIFILANATGW.Text = config.ATGW;
                expWIFILANKWEP.Text = config.KWEP;
                expWIFILANKWPA.Text = config.KWPA;
                expLANDNS1.Text = config.DNS1;
                expLANPRT1.Text = config.PRT1;
                expLANDNS2.Text = config.DNS2;
                expLANPRT2.Text = config.PRT2;
                expLANDNS3.Text = config.DNS3;
                expLANPRT3.Text = config.PRT3;
                // Version 2 modules get the two extra server fields and then switch to the reduced
                // option set.
                if (VERSION_WIFI == 2)
                {
                    expLANDNSSRV1.Text = config.SRV1;
                    expLANDNSSRV2.Text = config.SRV2;
                    LockOptionsWiFi2();
                }
                expSPEEDTIMS.Text = config.TIMS;
                try
                {
                    expSPEEDBAUD.SelectedIndex = Convert.ToByte(config.BAUD);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Обновление ИУ конфигурацией ISM-868 МГц-модема
        /// </summary>
        private void DisplayConfigurationISM()
        {
            try
            {
                ModemCommandsClass.ModemISMConfiguration config = ModemISMConfiguration;

                try
                {
                    // A missing or non-numeric frequency value leaves the current selection in
                    // place.
                    expFREQ.SelectedIndex = Convert.ToByte(config.FREQ);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Если второй вайфай
        /// </summary>
        private void LockOptionsWiFi2()
        {
            // Only version 2 modules are affected, so the many handlers that call this method can
            // do so unconditionally.
            if (VERSION_WIFI != 2) return;
            try
            {
                //WiFi-mode 2 /второй вайфай
                expLANDNSSRV1.Visibility = Visibility.Visible;
                expLANDNSSRV2.Visibility = Visibility.Visible;
                LabelSrv4.Visibility = Visibility.Visible;
                LabelSrv5.Visibility = Visibility.Visible;
                lexpWIFISERV.Visibility = Visibility.Hidden;
                expWIFISERV.Visibility = Visibility.Hidden;
                lexpWIFICLNT.Visibility = Visibility.Hidden;
                expWIFICLNT.Visibility = Visibility.Hidden;
                // The WPA key stays editable, while the WEP key is hidden, emptied and disabled.
                expWIFILANKWPA.IsEnabled = true;
                expWIFILANKWEP.Text = "";
                expWIFILANKWEP.IsEnabled = false;
                expWIFILANKWEP.Visibility = Visibility.Hidden;
                lexpWIFILANKWEP.Visibility = Visibility.Hidden;
                expWIFICLNT.IsEnabled = false;
                // The text of the selected item is blanked rather than deselected. The values sent
                // for these two settings come from the stored configuration instead.
                if (expWIFICLNT.SelectedIndex != -1) expWIFICLNT.Items[expWIFICLNT.SelectedIndex] = "";
                expWIFISERV.IsEnabled = false;
                if (expWIFISERV.SelectedIndex != -1) expWIFISERV.Items[expWIFISERV.SelectedIndex] = "";
                expWIFIATWM.IsEnabled = false;
                // ATWM is fixed at index 1 and hidden.
                expWIFIATWM.SelectedIndex = 1;
                lexpWIFIATWM.Visibility = Visibility.Hidden;
                expWIFIATWM.Visibility = Visibility.Hidden;
                // The third mode entry is removed once. The count check keeps repeated calls from
                // removing further items.
                if (expWIFIMODE.Items.Count == 3) expWIFIMODE.Items.RemoveAt(2);
            }
            catch
            {
            }
        }
        #endregion

        #region GetConfiguration
        /// <summary>
        /// Получение конфигурации с ИУ для ISM-868 МГц-модема
        /// </summary>
        private void GetConfigurationFromExpanderISM()
        {
            // The method starts from the stored configuration, so fields with no control in the
            // window keep their values.
            ModemCommandsClass.ModemISMConfiguration TMPModemISMConfiguration = ModemISMConfiguration;
            try
            {
                TMPModemISMConfiguration.FREQ = Convert.ToString(expFREQ.SelectedIndex);
                // TRDC is stamped with the current date each time the fields are collected, as a
                // two-digit day and month and a four-digit year under the ru-RU culture.
                TMPModemISMConfiguration.TRDC = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
                // Both field lists come from the same type, so position i names the same field in
                // each list.
                FieldInfo[] fCurrent = TMPModemISMConfiguration.GetType().GetFields();
                FieldInfo[] fNew = ModemISMConfiguration.GetType().GetFields();
                // ChangeParams gets one flag per public field, in GetFields order. A flag is true
                // where the field text differs from the stored value, and it stays on CMD for the
                // write.
                Array.Resize(ref CMD.ChangeParams, fCurrent.Length);
                for (Int32 i = 0; i < fCurrent.Length; i++)
                {
                    if (fCurrent[i].GetValue(TMPModemISMConfiguration).ToString() != fNew[i].GetValue(ModemISMConfiguration).ToString())
                        CMD.ChangeParams[i] = true;
                    else CMD.ChangeParams[i] = false;
                }
                // The edited value becomes the stored configuration that SaveConfigurationISM
                // sends.
                ModemISMConfiguration = TMPModemISMConfiguration;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Получение конфигурации с ИУ для WiFi-модема SIMCOM
        /// </summary>
        private void GetConfigurationFromExpanderWiFi()
        {
            // As in the ISM version, the method starts from the stored configuration and only
            // overwrites fields that have a control.
            ModemCommandsClass.ModemWiFiConfiguration TMPModemWiFiConfiguration = ModemWiFiConfiguration;
            try
            {
                TMPModemWiFiConfiguration.MODE = Convert.ToString(expWIFIMODE.SelectedIndex);
                TMPModemWiFiConfiguration.DHCP = Convert.ToString(expWIFIDHCP.SelectedIndex);
                TMPModemWiFiConfiguration.DHSV = Convert.ToString(expWIFISRVR.SelectedIndex);
                TMPModemWiFiConfiguration.ATWM = Convert.ToString(expWIFIATWM.SelectedIndex);
                TMPModemWiFiConfiguration.UPDM = Convert.ToString(expWIFIUPDM.SelectedIndex);
                TMPModemWiFiConfiguration.UPDP = Convert.ToString(expWIFIUPDP.SelectedIndex);
                if (VERSION_WIFI != 2)
                {
                    TMPModemWiFiConfiguration.SERV = Convert.ToString(expWIFISERV.SelectedIndex);
                    TMPModemWiFiConfiguration.CLNT = Convert.ToString(expWIFICLNT.SelectedIndex);
                }
                else
                {
                    // Version 2 modules keep SERV and CLNT from the stored configuration, because
                    // their combos are hidden and blanked by LockOptionsWiFi2.
                    TMPModemWiFiConfiguration.SERV = ModemWiFiConfiguration.SERV;
                    TMPModemWiFiConfiguration.CLNT = ModemWiFiConfiguration.CLNT;
                }
                TMPModemWiFiConfiguration.ATWA = expWIFILANATWA.Text;
                TMPModemWiFiConfiguration.ATIP = expWIFILANATIP.Text;
                TMPModemWiFiConfiguration.ATSN = expWIFILANATSN.Text;
                TMPModemWiFiConfiguration.ATGW = expWIFILANATGW.Text;
                TMPModemWiFiConfiguration.KWEP = expWIFILANKWEP.Text;
                TMPModemWiFiConfiguration.KWPA = expWIFILANKWPA.Text;

                TMPModemWiFiConfiguration.DNS1 = expLANDNS1.Text;
                TMPModemWiFiConfiguration.PRT1 = expLANPRT1.Text;
                TMPModemWiFiConfiguration.DNS2 = expLANDNS2.Text;
                TMPModemWiFiConfiguration.PRT2 = expLANPRT2.Text;
                TMPModemWiFiConfiguration.DNS3 = expLANDNS3.Text;
                TMPModemWiFiConfiguration.PRT3 = expLANPRT3.Text;
                TMPModemWiFiConfiguration.SRV1 = expLANDNSSRV1.Text;
                TMPModemWiFiConfiguration.SRV2 = expLANDNSSRV2.Text;
                TMPModemWiFiConfiguration.TIMS = expSPEEDTIMS.Text;
                TMPModemWiFiConfiguration.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);
                TMPModemWiFiConfiguration.TRDC = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));

                // Fields are compared by position and by their ToString text, and ChangeParams is
                // sized to the field count of the Wi-Fi type.
                FieldInfo[] fCurrent = TMPModemWiFiConfiguration.GetType().GetFields();
                FieldInfo[] fNew = ModemWiFiConfiguration.GetType().GetFields();
                Array.Resize(ref CMD.ChangeParams, fCurrent.Length);
                for (Int32 i = 0; i < fCurrent.Length; i++)
                {
                    if (fCurrent[i].GetValue(TMPModemWiFiConfiguration).ToString() != fNew[i].GetValue(ModemWiFiConfiguration).ToString())
                        CMD.ChangeParams[i] = true;
                    else CMD.ChangeParams[i] = false;
                }
                ModemWiFiConfiguration = TMPModemWiFiConfiguration;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Получение конфигурации с ИУ для 2xSIM-модема SIMCOM
        /// </summary>
        private void GetConfigurationFromExpander2xSIM()
        {
            // The 2xSIM collection starts from the stored configuration, so fields with no
            // control, such as the SCN entries, pass through unchanged.
            ModemCommandsClass.Modem2xSIMConfiguration TMPModem2xSIMConfiguration = Modem2xSIMConfiguration;
            try
            {
                TMPModem2xSIMConfiguration.PIN1 = expSIMPIN1.Text;
                TMPModem2xSIMConfiguration.OPR1 = expSIMOPR1.Text;
                TMPModem2xSIMConfiguration.APN1 = expSIMAPN1.Text;
                TMPModem2xSIMConfiguration.USR1 = expSIMUSR1.Text;
                TMPModem2xSIMConfiguration.PWD1 = expSIMPWD1.Text;

                TMPModem2xSIMConfiguration.PIN2 = expSIMPIN2.Text;
                TMPModem2xSIMConfiguration.OPR2 = expSIMOPR2.Text;
                TMPModem2xSIMConfiguration.APN2 = expSIMAPN2.Text;
                TMPModem2xSIMConfiguration.USR2 = expSIMUSR2.Text;
                TMPModem2xSIMConfiguration.PWD2 = expSIMPWD2.Text;

                TMPModem2xSIMConfiguration.DNS1 = expLANDNS1.Text;
                TMPModem2xSIMConfiguration.PRT1 = expLANPRT1.Text;
                TMPModem2xSIMConfiguration.DNS2 = expLANDNS2.Text;
                TMPModem2xSIMConfiguration.PRT2 = expLANPRT2.Text;
                TMPModem2xSIMConfiguration.DNS3 = expLANDNS3.Text;
                TMPModem2xSIMConfiguration.PRT3 = expLANPRT3.Text;
                if (expLANPRTMUX1.IsChecked == true) TMPModem2xSIMConfiguration.MUX1 = "1";
                else TMPModem2xSIMConfiguration.MUX1 = "0";

                TMPModem2xSIMConfiguration.TIMS = expSPEEDTIMS.Text;
                TMPModem2xSIMConfiguration.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);
                // Without GPS hardware the GPS and network fields are not collected, so the blanks
                // set by DisplayConfiguration2xSIM stay in place.
                if (receiverGPS)
                {
                    if (expGPS.IsChecked == true) TMPModem2xSIMConfiguration.CGPS = "1";
                    else TMPModem2xSIMConfiguration.CGPS = "0";
                    if (exp2G.IsChecked == true) TMPModem2xSIMConfiguration.ON2G = "1";
                    else TMPModem2xSIMConfiguration.ON2G = "0";
                    if (exp3G.IsChecked == true) TMPModem2xSIMConfiguration.ON3G = "1";
                    else TMPModem2xSIMConfiguration.ON3G = "0";
                    if (exp4G.IsChecked == true) TMPModem2xSIMConfiguration.ON4G = "1";
                    else TMPModem2xSIMConfiguration.ON4G = "0";
                    if (expIOT.IsChecked == true) TMPModem2xSIMConfiguration.SIOT = "1";
                    else TMPModem2xSIMConfiguration.SIOT = "0";
                    if (expSCAN.IsChecked == true) TMPModem2xSIMConfiguration.SCAN = "1";
                    else TMPModem2xSIMConfiguration.SCAN = "0";
                    if (expCSSL.IsChecked == true) TMPModem2xSIMConfiguration.CSSL = "1";
                    else TMPModem2xSIMConfiguration.CSSL = "0";
                    // The IoT mode and band masks are rebuilt from their checkboxes only on 4G
                    // models.
                    if (model4G) GetCheckExpIOT(out TMPModem2xSIMConfiguration.IoTMode, out TMPModem2xSIMConfiguration.IoTBand);
                }
                TMPModem2xSIMConfiguration.UPDM = Convert.ToString(expWIFIUPDM.SelectedIndex);
                TMPModem2xSIMConfiguration.UPDP = Convert.ToString(expWIFIUPDP.SelectedIndex);
                // The date stamp is part of the compared fields, so TRDC is flagged as changed
                // whenever the stored date differs from today.
                TMPModem2xSIMConfiguration.TRDC = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
                FieldInfo[] fCurrent = TMPModem2xSIMConfiguration.GetType().GetFields();
                FieldInfo[] fNew = Modem2xSIMConfiguration.GetType().GetFields();
                Array.Resize(ref CMD.ChangeParams, fCurrent.Length);
                for (Int32 i = 0; i < fCurrent.Length; i++)
                {
                    if (fCurrent[i].GetValue(TMPModem2xSIMConfiguration).ToString() != fNew[i].GetValue(Modem2xSIMConfiguration).ToString())
                        CMD.ChangeParams[i] = true;
                    else CMD.ChangeParams[i] = false;
                }
                // The edited value becomes the stored configuration that SaveConfiguration2xSIM
                // sends.
                Modem2xSIMConfiguration = TMPModem2xSIMConfiguration;
            }
            catch
            {
            }
        }
        #endregion

        #region SaveConfiguration
        /// <summary>
        /// Запись конфигурации 2xSIM-модема SIMCOM в модем
        /// </summary>
        private void SaveConfiguration2xSIM()
        {
            try
            {
                // Before writing, a lost link is restored. In local mode that means reconnecting,
                // which may switch the model through ReConnect; in remote mode it means
                // CMD.Reconnect.
                if (!CMD.RemoteMode)
                {
                    if (!CMD.CheckConnect2xSIM())
                    {
                        Byte res = ConnectModem(MODEM_PORT);
                        if (res > 1)
                        {
                            ReConnect(res);
                        }
                    }
                }
                else
                {
                    if (CMD.CheckConnect() != 0)
                    {
                        CMD.Reconnect();
                    }
                }

                Int32 i = 0;
                // The write is tried up to three times. Each failure resets the shared progress
                // value, and in local mode each try also runs a short progress sweep.
                while (i < 3)
                {
                    if (!CMD.RemoteMode) ProgressBarRefresh(1);
                    StatusCodeF = CMD.SaveModem2xSIMConfiguration(Modem2xSIMConfiguration);
                    if (StatusCodeF != 0)
                    {
                        CMD.pbRefresh = 0;
                    }
                    else break;
                    i++;
                }
                // Setting the value to 100 ends the progress polling started by the caller.
                CMD.pbRefresh = 100;

                // Reporting and leaving configuration mode happen on the UI thread, after this
                // method has returned.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (StatusCodeF != 0)
                    {
                        ErrorLog(StatusCodeF);
                    }
                    else
                    {
                        // Only after a successful write is configuration mode left, with up to
                        // three tries. That goes through the server or the port depending on
                        // CMD.RemoteMode.
                        i = 0;
                        while (i < 3)
                        {
                            if (!CMD.RemoteMode) StatusCodeF = CMD.ConfigurationMode(ModemModel, false);
                            else StatusCodeF = CMD.ConfigurationModeRemote(false, ref ModemModel);
                            if (StatusCodeF != 0) {; }
                            else break;
                            i++;
                        }
                        if (StatusCodeF != 0)
                        {
                            ErrorLog(StatusCodeF);
                        }
                        else
                        {
                            StatusMessage("Конфигурация успешно обновлена", 0);
                        }
                    }
                }));
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Запись конфигурации 1xSIM-модема SIMCOM в модем
        /// </summary>
        private void SaveConfiguration1xSIM()
        {
            // The 1xSIM writer reads the controls into a local configuration here, instead of
            // relying on a GetConfigurationFromExpander method.
            ModemCommandsClass.Modem1xSIMConfiguration config = Modem1xSIMConfiguration;
            try
            {
                config.PIN = expSIMPIN1.Text;
                config.APN = expSIMAPN1.Text;
                config.USER = expSIMUSR1.Text;
                config.PASS = expSIMPWD1.Text;
                config.IP = expLANDNS1.Text;
                config.PORT = expLANPRT1.Text;
                config.TIM = expSPEEDTIMS.Text;
                config.BAUD = Convert.ToString(expSPEEDBAUD.SelectedIndex);

                // The port is reconnected if needed. This writer has no server path.
                if (!CMD.CheckConnect1xSIM()) ConnectModem(MODEM_PORT);
                Int32 i = 0;
                while (i < 3)
                {
                    ProgressBarRefresh(1);
                    StatusCodeF = CMD.SaveModem1xSIMConfiguration(config);
                    if (StatusCodeF != 0) {; }
                    else break;
                    i++;
                }

                // Results are reported directly, without the Dispatcher, unlike the other three
                // writers.
                if (StatusCodeF != 0)
                {
                    ErrorLog(StatusCodeF);
                    return;
                }
                StatusMessage("Конфигурация успешно обновлена", 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Запись конфигурации WiFi-модема SIMCOM в модем
        /// </summary>
        private void SaveConfigurationWiFi()
        {
            // The Wi-Fi write follows the same sequence as SaveConfiguration2xSIM: restore the
            // link, write up to three times, end the progress, then leave configuration mode on
            // the UI thread.
            try
            {
                if (!CMD.RemoteMode)
                {
                    if (!CMD.CheckConnectWiFi())
                    {
                        Byte res = ConnectModem(MODEM_PORT);
                        if (res > 1)
                        {
                            ReConnect(res);
                        }
                    }
                }
                else
                {
                    if (CMD.CheckConnect() != 0)
                    {
                        CMD.Reconnect();
                    }
                }

                Int32 i = 0;
                while (i < 3)
                {
                    if (!CMD.RemoteMode) ProgressBarRefresh(1);
                    StatusCodeF = CMD.SaveModemWiFiConfiguration(ModemWiFiConfiguration);
                    if (StatusCodeF != 0)
                    {
                        CMD.pbRefresh = 0;
                    }
                    else break;
                    i++;
                }
                CMD.pbRefresh = 100;

                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (StatusCodeF != 0)
                    {
                        ErrorLog(StatusCodeF);
                    }
                    else
                    {
                        i = 0;
                        while (i < 3)
                        {
                            if (!CMD.RemoteMode) StatusCodeF = CMD.ConfigurationMode(ModemModel, false);
                            else StatusCodeF = CMD.ConfigurationModeRemote(false, ref ModemModel);
                            if (StatusCodeF != 0) {; }
                            else break;
                            i++;
                        }
                        if (StatusCodeF != 0)
                        {
                            ErrorLog(StatusCodeF);
                        }
                        else
                        {
                            StatusMessage("Конфигурация успешно обновлена", 0);
                        }
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Запись конфигурации ISM-модема в модем
        /// </summary>
        private void SaveConfigurationISM()
        {
            // The ISM write follows the same sequence as SaveConfiguration2xSIM, using the ISM
            // connection check and writer.
            try
            {
                if (!CMD.RemoteMode)
                {
                    if (!CMD.CheckConnectISM())
                    {
                        Byte res = ConnectModem(MODEM_PORT);
                        if (res > 1)
                        {
                            ReConnect(res);
                        }
                    }
                }
                else
                {
                    if (CMD.CheckConnect() != 0)
                    {
                        CMD.Reconnect();
                    }
                }

                Int32 i = 0;
                while (i < 3)
                {
                    if (!CMD.RemoteMode) ProgressBarRefresh(1);
                    StatusCodeF = CMD.SaveModemISMConfiguration(ModemISMConfiguration);
                    if (StatusCodeF != 0)
                    {
                        CMD.pbRefresh = 0;
                    }
                    else break;
                    i++;
                }
                CMD.pbRefresh = 100;

                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (StatusCodeF != 0)
                    {
                        ErrorLog(StatusCodeF);
                    }
                    else
                    {
                        i = 0;
                        while (i < 3)
                        {
                            if (!CMD.RemoteMode) StatusCodeF = CMD.ConfigurationMode(ModemModel, false);
                            else StatusCodeF = CMD.ConfigurationModeRemote(false, ref ModemModel);
                            if (StatusCodeF != 0) {; }
                            else break;
                            i++;
                        }
                        if (StatusCodeF != 0)
                        {
                            ErrorLog(StatusCodeF);
                        }
                        else
                        {
                            StatusMessage("Конфигурация успешно обновлена", 0);
                        }
                    }
                }));
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Saving and writing are enabled on both toolbars after a successful read. The updates are
        /// queued, so this can be called from a worker thread.
        /// </summary>
        private void UnlockButton()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                btnSaveFile.IsEnabled = true;
                imgSaveFile.Opacity = 1;
                btnDownModem.IsEnabled = true;
                imgDownModem.Opacity = 1;
                btnSaveFileRemote.IsEnabled = true;
                imgSaveFileRemote.Opacity = 1;
                btnDownModemRemote.IsEnabled = true;
                imgDownModemRemote.Opacity = 1;
            }));
        }

        #region Upload/Download
        /// <summary>
        /// Метод чтения конфигурации из модема
        /// </summary>
        private void UpModemConfig()
        {
            int i;
            lockOperations = true;
            try
            {
                
                // The Wi-Fi selection handlers are disabled while the panels are refilled. The
                // Wi-Fi and ISM branches set this back to true after their display.
                DownloadData = false;
                switch (ModemModel)
                {
                    case MODE_1xSIM:
                        {
                            // 1xSIM runs entirely on the calling thread without the Dispatcher,
                            // and it uses only the local port.
                            if (!CMD.CheckConnect1xSIM()) ConnectModem(MODEM_PORT);
                            i = 0;
                            while (i < 3)
                            {
                                ProgressBarRefresh(1);
                                StatusCodeF = CMD.GetModem1xSIMConfiguration(ref Modem1xSIMConfiguration);
                                if (StatusCodeF != 0) {; }
                                else break;
                                i++;
                            }
                            if (StatusCodeF != 0)
                            {
                                ErrorLog(StatusCodeF);
                                return;
                            }
                            expSIM.IsExpanded = true;
                            expSIM.Visibility = Visibility.Visible;
                            expLAN.Visibility = Visibility.Visible;
                            expSPEED.Visibility = Visibility.Visible;
                            tabSIM2.IsEnabled = false;
                            expInfo.Margin = new Thickness(5, 60, 5, 0);
                            expWIFI.Margin = new Thickness(5, -26, 5, 0);
                            expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                            expSPEEDBAUD.Items.Clear();
                            for (int j = 0; j < SpeedGPRS.Length; j++)
                            {
                                expSPEEDBAUD.Items.Add(SpeedGPRS[j]);
                            }
                            DisplayConfiguration1xSIM();
                            StatusMessage("Конфигурация модема", 0);
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnect2xSIM())
                                {
                                    Byte res = ConnectModem(MODEM_PORT);
                                    if (res > 1)
                                    {
                                        ReConnect(res);
                                    }
                                }
                            }
                            else
                            {
                                if (CMD.CheckConnect() != 0)
                                {
                                    CMD.Reconnect();
                                }
                            }
                            i = 0;
                            while (i < 3)
                            {
                                if (!CMD.RemoteMode) ProgressBarRefresh(1);
                                // The read goes into the stored configuration. On failure the
                                // progress value is reset for the next try.
                                StatusCodeF = CMD.GetModem2xSIMConfiguration(ref Modem2xSIMConfiguration);
                                if (StatusCodeF != 0)
                                {
                                    CMD.pbRefresh = 0;
                                }
                                else break;
                                i++;
                            }
                            CMD.pbRefresh = 100;
                            // The display is queued to the UI thread. On error the lock is also
                            // released there, because this method may already have returned by
                            // then.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                
                                if (StatusCodeF != 0)
                                {
                                    ErrorLog(StatusCodeF);
                                    lockOperations = false;
                                }
                                else
                                {
                                    CheckGPS();
                                    Check4G();
                                    expSIM.Visibility = Visibility.Visible;
                                    expLAN.Visibility = Visibility.Visible;
                                    expSPEED.Visibility = Visibility.Visible;
                                    expUPDATE.Visibility = Visibility.Visible;
                                    if (model4G)
                                    {
                                        expLIST.Visibility = Visibility.Visible;
                                        expIOTMODE.Visibility = Visibility.Visible;
                                    }
                                    expWIFI.Margin = new Thickness(5, -26, 5, 0);
                                    expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                                    expSPEEDBAUD.Items.Clear();
                                    // The baud list is chosen by kind of hardware before
                                    // DisplayConfiguration2xSIM sets the stored index.
                                    int j;
                                    if (!receiverGPS)
                                    {
                                        for (j = 0; j < SpeedGPRS.Length; j++)
                                        {
                                            expSPEEDBAUD.Items.Add(SpeedGPRS[j]);
                                        }
                                    }
                                    else
                                    {
                                        for (j = 0; j < SpeedWiFi.Length; j++)
                                        {
                                            expSPEEDBAUD.Items.Add(SpeedWiFi[j]);
                                        }
                                    }
                                    DisplayConfiguration2xSIM();
                                    StatusMessage("Конфигурация модема", 0);
                                }
                            }));

                            break;
                        }
                    case MODE_WIFI:
                        {
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnectWiFi())
                                {
                                    Byte res = ConnectModem(MODEM_PORT);
                                    if (res > 1)
                                    {
                                        ReConnect(res);
                                    }
                                }
                            }
                            else
                            {
                                if (CMD.CheckConnect() != 0)
                                {
                                    CMD.Reconnect();
                                }
                            }
                            i = 0;
                            while (i < 3)
                            {
                                if (!CMD.RemoteMode) ProgressBarRefresh(1);
                                // The read replaces the stored Wi-Fi configuration that
                                // GetConfigurationFromExpanderWiFi later edits and compares
                                // against.
                                StatusCodeF = CMD.GetModemWiFiConfiguration(ref ModemWiFiConfiguration);
                                if (StatusCodeF != 0)
                                {
                                    CMD.pbRefresh = 0;
                                }
                                else break;
                                i++;
                            }

                            CMD.pbRefresh = 100;
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                if (StatusCodeF != 0)
                                {
                                    ErrorLog(StatusCodeF);
                                    lockOperations = false;
                                }
                                else
                                {
                                    expLAN.Visibility = Visibility.Visible;
                                    expSPEED.Visibility = Visibility.Visible;
                                    expWIFI.Visibility = Visibility.Visible;
                                    expWIFILAN.Visibility = Visibility.Visible;
                                    expUPDATE.Visibility = Visibility.Visible;
                                    expSIM.Margin = new Thickness(5, -26, 5, 0);
                                    expSPEEDBAUD.Items.Clear();
                                    for (int j = 0; j < SpeedWiFi.Length; j++)
                                    {
                                        expSPEEDBAUD.Items.Add(SpeedWiFi[j]);
                                    }

                                    DisplayConfigurationWiFi();
                                    DownloadData = true;
                                    // This is the same index toggle as in
                                    // OpenWiFiConfigurationFromFile, which reruns the mode handler
                                    // while DownloadData is true.
                                    if (expWIFIMODE.SelectedIndex == 0)
                                    {
                                        expWIFIMODE.SelectedIndex += 1;
                                        expWIFIMODE.SelectedIndex -= 1;
                                    }
                                    else
                                    {
                                        expWIFIMODE.SelectedIndex -= 1;
                                        expWIFIMODE.SelectedIndex += 1;
                                    }
                                    StatusMessage("Конфигурация модема", 0);
                                }
                            }));
                            break;
                        }
                    case MODE_ISM:
                        {
                            if (!CMD.RemoteMode)
                            {
                                if (!CMD.CheckConnectISM())
                                {
                                    Byte res = ConnectModem(MODEM_PORT);
                                    if (res > 1)
                                    {
                                        ReConnect(res);
                                    }
                                }
                            }
                            else
                            {
                                if (CMD.CheckConnect() != 0)
                                {
                                    CMD.Reconnect();
                                }
                            }
                            i = 0;
                            while (i < 3)
                            {
                                if (!CMD.RemoteMode) ProgressBarRefresh(1);
                                StatusCodeF = CMD.GetModemISMConfiguration(ref ModemISMConfiguration);
                                if (StatusCodeF != 0)
                                {
                                    CMD.pbRefresh = 0;
                                }
                                else break;
                                i++;
                            }

                            CMD.pbRefresh = 100;
                            // As in the other branches, the result is shown on the UI thread after
                            // this method may have returned.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                if (StatusCodeF != 0)
                                {
                                    ErrorLog(StatusCodeF);
                                    lockOperations = false;
                                }
                                else
                                {
                                    expLAN.Margin = new Thickness(5, -26, 5, 0);
                                    expSPEED.Margin = new Thickness(5, -26, 5, 0);
                                    expWIFI.Margin = new Thickness(5, -26, 5, 0);
                                    expWIFILAN.Margin = new Thickness(5, -26, 5, 0);
                                    expUPDATE.Margin = new Thickness(5, -26, 5, 0);
                                    expSIM.Margin = new Thickness(5, -26, 5, 0);
                                    expLIST.Margin = new Thickness(5, -26, 5, 0);
                                    expIOTMODE.Margin = new Thickness(5, -26, 5, 0);
                                    expISM.Visibility = Visibility.Visible;
                                    expFREQ.Items.Clear();
                                    for (int j = 0; j < FreqList.Length; j++)
                                    {
                                        expFREQ.Items.Add(FreqList[j]);
                                    }

                                    DisplayConfigurationISM();
                                    DownloadData = true;
                                    StatusMessage("Конфигурация модема", 0);
                                }
                            }));
                            break;
                        }
                }
                // StatusCodeF holds the last read result at this point, so the save and write
                // buttons are unlocked only after a successful read.
                if (StatusCodeF == 0) UnlockButton();
            }
            catch
            {
            }
            // The lock is released when this method returns, which for the queued branches can be
            // before the display runs.
            lockOperations = false;
        }

        /// <summary>
        /// Метод записи конфигурации в модем
        /// </summary>
        private void DownModemConfig()
        {
            // The lock stays set while the chosen writer runs its connection check and retries.
            lockOperations = true;
            try
            {
                switch (ModemModel)
                {
                    case MODE_1xSIM:
                        {
                            SaveConfiguration1xSIM();
                            break;
                        }
                    case MODE_2xSIM:
                        {
                            SaveConfiguration2xSIM();
                            break;
                        }
                    case MODE_WIFI:
                        {
                            SaveConfigurationWiFi();
                            break;
                        }
                    case MODE_ISM:
                        {
                            SaveConfigurationISM();
                            break;
                        }
                }

                // After any write attempt, the port is closed, the panels are hidden and the
                // connected flag is cleared, so the next operation needs a new connection.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    CloseCOMPort();
                    HideExp();
                    ModemConnected = false;
                }));
            }
            catch
            {
                lockOperations = false;
            }
            lockOperations = false;
        }
        #endregion

        #endregion

        #region InputEvents
        /// <summary>
        /// Проверка ввода PIN-кода SIM1
        /// </summary>
        private void expSIMPIN1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // CheckDigit drops non-digit characters. Writing the result back raises TextChanged
            // again, so the filtering runs once more whenever the text changed.
            expSIMPIN1.Text = CheckDigit(expSIMPIN1.Text);
        }

        /// <summary>
        /// Проверка ввода порта сервера 1
        /// </summary>
        private void expLANPRT1_TextChanged(object sender, TextChangedEventArgs e)
        {
            expLANPRT1.Text = CheckDigit(expLANPRT1.Text);
        }

        /// <summary>
        /// Проверка ввода порта сервера 2
        /// </summary>
        private void expLANPRT2_TextChanged(object sender, TextChangedEventArgs e)
        {
            expLANPRT2.Text = CheckDigit(expLANPRT2.Text);
        }

        /// <summary>
        /// Проверка ввода порта сервера 3
        /// </summary>
        private void expLANPRT3_TextChanged(object sender, TextChangedEventArgs e)
        {
            expLANPRT3.Text = CheckDigit(expLANPRT3.Text);
        }

        /// <summary>
        /// Проверка ввода таймаута (не более 3600 с)
        /// </summary>
        private void expSPEEDTIMS_TextChanged(object sender, TextChangedEventArgs e)
        {
            expSPEEDTIMS.Text = CheckDigit(expSPEEDTIMS.Text);
            try
            {
                // Values above 3600 are capped. Empty text makes Convert throw, which is ignored,
                // so an empty box stays empty.
                if (Convert.ToInt32(expSPEEDTIMS.Text) > 3600) expSPEEDTIMS.Text = "3600";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Проверка ввода PIN-кода SIM2
        /// </summary>
        private void expSIMPIN2_TextChanged(object sender, TextChangedEventArgs e)
        {
            expSIMPIN2.Text = CheckDigit(expSIMPIN2.Text);
        }
        #endregion

        #region ModelSelect
        /// <summary>
        /// Выбор модели: Wi-Fi
        /// </summary>
        private void chkWiFi_Click(object sender, RoutedEventArgs e)
        {
            // The model cannot be changed while a modem is connected. The combo box mirrors the
            // chosen mode because mode codes equal its item indexes.
            if (ModemConnected) return;
            ModemModel = MODE_WIFI;
            ComboBoxModel.SelectedIndex = ModemModel;
            // A specific model is connected on the chosen port, so the port selector is enabled.
            AutoButtonEnable(true);
        }

        /// <summary>
        /// Выбор модели: ISM 868 МГц
        /// </summary>
        private void chkISM_Click(object sender, RoutedEventArgs e)
        {
            if (ModemConnected) return;
            ModemModel = MODE_ISM;
            ComboBoxModel.SelectedIndex = ModemModel;
            AutoButtonEnable(true);
        }

        /// <summary>
        /// Выбор модели: 2xSIM
        /// </summary>
        private void chk2xSIM_Click(object sender, RoutedEventArgs e)
        {
            if (ModemConnected) return;
            ModemModel = MODE_2xSIM;
            ComboBoxModel.SelectedIndex = ModemModel;
            AutoButtonEnable(true);
        }

        /// <summary>
        /// Выбор модели: 1xSIM
        /// </summary>
        private void chk1xSIM_Click(object sender, RoutedEventArgs e)
        {
            if (ModemConnected) return;
            ModemModel = MODE_1xSIM;
            ComboBoxModel.SelectedIndex = ModemModel;
            AutoButtonEnable(true);
        }

        /// <summary>
        /// Выбор модели: автоопределение
        /// </summary>
        private void chkAuto_Click(object sender, RoutedEventArgs e)
        {
            if (ModemConnected) return;
            ModemModel = MODE_AUTO;
            ComboBoxModel.SelectedIndex = ModemModel;
            // Auto mode lets FindModem scan every port, so the manual port choice is disabled.
            AutoButtonEnable(false);
        }
        #endregion

        #region ExpanderEvents
        /// <summary>
        /// Opening one panel collapses the others, so only one is expanded at a time. Each of the
        /// handlers below follows the same rule for its own panel.
        /// </summary>
        private void expSIM_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expLAN.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expInfo_Expanded(object sender, RoutedEventArgs e)
        {
            expWIFI.IsExpanded = false;
            expSIM.IsExpanded = false;
            expLAN.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
            expISM.IsExpanded = false;
        }

        private void expWIFI_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expLAN.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expLAN_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expSPEED_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expLAN.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expWIFILAN_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expLAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expUPDATE_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expLAN.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expLIST.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expLIST_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expLAN.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expIOTMODE.IsExpanded = false;
        }

        private void expIOTMode_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
            expSIM.IsExpanded = false;
            expWIFI.IsExpanded = false;
            expSPEED.IsExpanded = false;
            expLAN.IsExpanded = false;
            expWIFILAN.IsExpanded = false;
            expUPDATE.IsExpanded = false;
            expLIST.IsExpanded = false;
        }

        /// <summary>
        /// The ISM panel collapses only the info panel, and expInfo_Expanded collapses the ISM
        /// panel in turn.
        /// </summary>
        private void expISM_Expanded(object sender, RoutedEventArgs e)
        {
            expInfo.IsExpanded = false;
        }
        #endregion

        /// <summary>
        /// Функция показа списка базовых станций
        /// </summary>
        private void ShowBaseStation()
        {
            // The log box is cleared, then each non-empty scan entry from SCN1 to SCN8 of the
            // stored 2xSIM configuration is listed in green, numbered by its slot.
            ModemCommandsClass.Modem2xSIMConfiguration config = Modem2xSIMConfiguration;
            logLIST.Document.Blocks.Clear();
            if ((config.SCN1 != "") && (config.SCN1 != null)) WriteLog("№1: " + config.SCN1, 1);
            if ((config.SCN2 != "") && (config.SCN2 != null)) WriteLog("№2: " + config.SCN2, 1);
            if ((config.SCN3 != "") && (config.SCN3 != null)) WriteLog("№3: " + config.SCN3, 1);
            if ((config.SCN4 != "") && (config.SCN4 != null)) WriteLog("№4: " + config.SCN4, 1);
            if ((config.SCN5 != "") && (config.SCN5 != null)) WriteLog("№5: " + config.SCN5, 1);
            if ((config.SCN6 != "") && (config.SCN6 != null)) WriteLog("№6: " + config.SCN6, 1);
            if ((config.SCN7 != "") && (config.SCN7 != null)) WriteLog("№7: " + config.SCN7, 1);
            if ((config.SCN8 != "") && (config.SCN8 != null)) WriteLog("№8: " + config.SCN8, 1);
        }

        /// <summary>
        /// Функция записи в комментарии
        /// </summary>
        /// <param name="message">сообщение</param>
        /// <param name="Status">статус 
        /// 0 - черный результат, 
        /// 1 - зеленый функция проверки, 
        /// 2 - красный ошибка, 
        /// 3 - синий информация</param>
        private void WriteLog(string message, Byte Status)
        {
            try
            {
                logLIST.Document.LineHeight = 0.1;
                logLIST.IsReadOnly = true;
                FlowDocument flowDoc = new FlowDocument();
                Paragraph par = new Paragraph();

                // Status 0 to 4 picks black, green, red, blue or orange. Any other value leaves
                // the paragraph's default color.
                switch (Status)
                {
                    case 0:
                        par.Foreground = Brushes.Black;
                        break;
                    case 1:
                        par.Foreground = Brushes.Green;
                        break;
                    case 2:
                        par.Foreground = Brushes.Red;
                        break;
                    case 3:
                        par.Foreground = Brushes.Blue;
                        break;
                    case 4:
                        par.Foreground = Brushes.Orange;
                        break;

                }

                // The paragraph is appended to the document already shown, so earlier lines stay,
                // and the view then scrolls to the end.
                flowDoc = logLIST.Document;
                par.Inlines.Add(new Run(message));
                flowDoc.Blocks.Add(par);
                logLIST.Document = flowDoc;
                logLIST.ScrollToEnd();
            }
            catch
            {
            }
        }

        #region WiFiOptions
        /// <summary>
        /// Изменение режима работы Wi-Fi
        /// </summary>
        private void expWIFIMODE_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Changes are ignored while panels are being filled, that is, while DownloadData
                // is false.
                if (!DownloadData) return;
                // Modes 0 and 2 enable the CLNT security choice and the second and third server
                // pairs, and they disable SRVR, ATWM and SERV. Mode 1 does the opposite.
                if (expWIFIMODE.SelectedIndex == 0 || expWIFIMODE.SelectedIndex == 2)
                {
                    expWIFISRVR.IsEnabled = false;
                    expWIFIATWM.IsEnabled = false;
                    expWIFISERV.IsEnabled = false;
                    expWIFICLNT.IsEnabled = true;
                    expLANDNS2.IsEnabled = true;
                    expLANPRT2.IsEnabled = true;
                    expLANDNS3.IsEnabled = true;
                    expLANPRT3.IsEnabled = true;
                    expWIFILANKWPA.IsEnabled = true;
                    // CLNT index 0 disables both key fields, 1 enables only the WEP key and 2 only
                    // the WPA key. expWIFICLNT_SelectionChanged applies the same mapping.
                    switch (expWIFICLNT.SelectedIndex)
                    {
                        case 0:
                            {
                                expWIFILANKWPA.IsEnabled = false;
                                expWIFILANKWEP.IsEnabled = false;
                                break;
                            }
                        case 1:
                            {
                                expWIFILANKWPA.IsEnabled = false;
                                expWIFILANKWEP.IsEnabled = true;
                                break;
                            }
                        case 2:
                            {
                                expWIFILANKWEP.IsEnabled = false;
                                expWIFILANKWPA.IsEnabled = true;
                                break;
                            }
                    }
                }
                else
                {
                    expWIFICLNT.IsEnabled = false;
                    expLANDNS2.IsEnabled = false;
                    expLANPRT2.IsEnabled = false;
                    expLANDNS3.IsEnabled = false;
                    expLANPRT3.IsEnabled = false;
                    expWIFILANKWPA.IsEnabled = false;
                    expWIFISRVR.IsEnabled = true;
                    expWIFIATWM.IsEnabled = true;
                    expWIFISERV.IsEnabled = true;
                    // In mode 1 the WEP key is enabled unless SERV is at index 0.
                    if (expWIFISERV.SelectedIndex == 0 && expWIFISERV.IsEnabled) expWIFILANKWEP.IsEnabled = false;
                    else expWIFILANKWEP.IsEnabled = true;
                }
                // The version 2 restrictions are applied again after the general rules, which
                // would otherwise re-enable the fields that version hides.
                LockOptionsWiFi2();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Изменение режима DHCP
        /// </summary>
        private void expWIFIDHCP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!DownloadData) return;
            // DHCP index 1 disables the static address, mask and gateway fields. Any other index
            // enables them.
            if (expWIFIDHCP.SelectedIndex == 1)
            {
                expWIFILANATIP.IsEnabled = false;
                expWIFILANATSN.IsEnabled = false;
                expWIFILANATGW.IsEnabled = false;
            }
            else
            {
                expWIFILANATIP.IsEnabled = true;
                expWIFILANATSN.IsEnabled = true;
                expWIFILANATGW.IsEnabled = true;
            }
        }

        /// <summary>
        /// Проверка корректности IP-адреса
        /// </summary>
        private Boolean IsTextAValidIPAddress(String text)
        {
            try
            {
                IPAddress address;
                return IPAddress.TryParse(text, out address);
            }
            catch
            {
                // An exception counts as a valid address, so the field is not highlighted.
                return true;
            }
        }

        /// <summary>
        /// Подсветка некорректного IP-адреса
        /// </summary>
        private void expWIFILANATIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            BrushConverter converter = new BrushConverter();
            String color;
            // Invalid text turns the field yellow and valid text turns it white. This highlight is
            // all the check does.
            if (!IsTextAValidIPAddress(expWIFILANATIP.Text)) color = "#FFFFFF00";
            else color = "#FFFFFFFF";
            expWIFILANATIP.Background = (Brush)converter.ConvertFrom(color);
        }

        /// <summary>
        /// Подсветка некорректной маски подсети
        /// </summary>
        private void expWIFILANATSN_TextChanged(object sender, TextChangedEventArgs e)
        {
            BrushConverter converter = new BrushConverter();
            String color;
            if (!IsTextAValidIPAddress(expWIFILANATSN.Text)) color = "#FFFFFF00";
            else color = "#FFFFFFFF";
            expWIFILANATSN.Background = (Brush)converter.ConvertFrom(color);
        }

        /// <summary>
        /// Подсветка некорректного адреса шлюза
        /// </summary>
        private void expWIFILANATGW_TextChanged(object sender, TextChangedEventArgs e)
        {
            BrushConverter converter = new BrushConverter();
            String color;
            if (!IsTextAValidIPAddress(expWIFILANATGW.Text)) color = "#FFFFFF00";
            else color = "#FFFFFFFF";
            expWIFILANATGW.Background = (Brush)converter.ConvertFrom(color);
        }

        /// <summary>
        /// Изменение защиты точки доступа
        /// </summary>
        private void expWIFISERV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!DownloadData) return;
            // SERV index 0 disables the WEP key, and other indexes enable it.
            if (expWIFISERV.SelectedIndex == 0) expWIFILANKWEP.IsEnabled = false;
            else expWIFILANKWEP.IsEnabled = true;
            LockOptionsWiFi2();
        }

        /// <summary>
        /// Изменение защиты клиента
        /// </summary>
        private void expWIFICLNT_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This uses the same key mapping as the mode handler, followed by the version 2
            // restrictions.
            if (!DownloadData) return;
            switch (expWIFICLNT.SelectedIndex)
            {
                case 0:
                    {
                        expWIFILANKWPA.IsEnabled = false;
                        expWIFILANKWEP.IsEnabled = false;
                        break;
                    }
                case 1:
                    {
                        expWIFILANKWPA.IsEnabled = false;
                        expWIFILANKWEP.IsEnabled = true;
                        break;
                    }
                case 2:
                    {
                        expWIFILANKWEP.IsEnabled = false;
                        expWIFILANKWPA.IsEnabled = true;
                        break;
                    }
            }
            LockOptionsWiFi2();
        }
        #endregion

        #region All
        /// <summary>
        /// Метод кнопки "Local mode"
        /// </summary>
        private void btnLocalConnect_Click(object sender, RoutedEventArgs e)
        {
            HideExp();
            toolbarRemote.Visibility = Visibility.Hidden;
            // RemoteMode decides throughout the window whether reads and writes use the server or
            // the local port, and which connection check runs first.
            CMD.RemoteMode = false;
        }

        /// <summary>
        /// Метод кнопки "Remote mode"
        /// </summary>
        private void btnRemoteConnect_Click(object sender, RoutedEventArgs e)
        {
            HideExp();
            toolbarRemote.Visibility = Visibility.Visible;
            // Remote mode shows the server toolbar. HideExp has already disabled the modem buttons
            // until a server link exists.
            CMD.RemoteMode = true;
        }

        /// <summary>
        /// Метод кнопки "Помощь"
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The manual is opened with the shell's default handler for PDF files. A missing
                // file or handler is ignored.
                Process.Start(new ProcessStartInfo(BaseDir + @"\User Manual.pdf") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Автоматичекий поиск адреса
        /// </summary>
        private void CheckNum_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox sets Addr to 1 or 0. The new value goes to the command layer together
            // with Func, and FindModem also passes it to each finder on the next search.
            if (CheckNum.IsChecked == true)
            {
                Addr = 1;
            }
            else Addr = 0;
            CMD.ChangeModemTitle(Addr, Func);
        }
        #endregion

        #region ConnectToModem
        /// <summary>
        /// Закрыть COM-порт
        /// </summary>
        public void CloseCOMPort()
        {
            // The port is closed with the call that matches the current ModemModel, so the model
            // must still be the one the port was opened for. In auto mode the finder's close call
            // is used.
            switch (ModemModel)
            {
                case MODE_AUTO:
                    {
                        CMD.CloseCOMPortModemFind();
                        break;
                    }
                case MODE_1xSIM:
                    {
                        CMD.CloseCOMPortModem1xSIM();
                        break;
                    }
                case MODE_2xSIM:
                    {
                        CMD.CloseCOMPortModem2xSIM();
                        break;
                    }
                case MODE_WIFI:
                    {
                        CMD.CloseCOMPortModemWiFi();
                        break;
                    }
                case MODE_ISM:
                    {
                        CMD.CloseCOMPortModemISM();
                        break;
                    }
            }
        }

        /// <summary>
        /// Скрыть панели расширенных настроек ИУ всех моделей и заблокировать кнопки операций
        /// </summary>
        private void HideExp()
        {
            try
            {
                // The window returns to its unconnected state. Every panel and optional field is
                // hidden, the default margins come back (info at top 90, the others at 5), the
                // second SIM tab is enabled, and every file and modem button is disabled.
                expGPS.Visibility = Visibility.Hidden;
                lexpGPS.Visibility = Visibility.Hidden;
                exp2G.Visibility = Visibility.Hidden;
                lexp2G.Visibility = Visibility.Hidden;
                exp3G.Visibility = Visibility.Hidden;
                lexp3G.Visibility = Visibility.Hidden;
                exp4G.Visibility = Visibility.Hidden;
                lexp4G.Visibility = Visibility.Hidden;
                expIOT.Visibility = Visibility.Hidden;
                lexpIOT.Visibility = Visibility.Hidden;
                expSCAN.Visibility = Visibility.Hidden;
                lexpSCAN.Visibility = Visibility.Hidden;
                expCSSL.Visibility = Visibility.Hidden;
                lexpCSSL.Visibility = Visibility.Hidden;
                expLANDNSSRV1.Visibility = Visibility.Hidden;
                expLANDNSSRV2.Visibility = Visibility.Hidden;
                LabelSrv4.Visibility = Visibility.Hidden;
                LabelSrv5.Visibility = Visibility.Hidden;

                expInfo.Visibility = Visibility.Hidden;
                expSIM.Visibility = Visibility.Hidden;
                expWIFI.Visibility = Visibility.Hidden;
                expWIFILAN.Visibility = Visibility.Hidden;
                expLAN.Visibility = Visibility.Hidden;
                expSPEED.Visibility = Visibility.Hidden;
                expUPDATE.Visibility = Visibility.Hidden;
                expLIST.Visibility = Visibility.Hidden;
                expIOTMODE.Visibility = Visibility.Hidden;
                expISM.Visibility = Visibility.Hidden;
                // These margins undo the negative margins that the per-model layouts set.
                expInfo.Margin = new Thickness(5, 90, 5, 0);
                expSIM.Margin = new Thickness(5, 5, 5, 0);
                expWIFI.Margin = new Thickness(5, 5, 5, 0);
                expWIFILAN.Margin = new Thickness(5, 5, 5, 0);
                expLAN.Margin = new Thickness(5, 5, 5, 0);
                expSPEED.Margin = new Thickness(5, 5, 5, 0);
                expUPDATE.Margin = new Thickness(5, 5, 5, 0);
                expLIST.Margin = new Thickness(5, 5, 5, 0);
                expIOTMODE.Margin = new Thickness(5, 5, 5, 0);
                expISM.Margin = new Thickness(5, 5, 5, 0);
                lexpLANPRTMUX1.Visibility = Visibility.Hidden;
                expLANPRTMUX1.Visibility = Visibility.Hidden;

                // Every operation button is disabled here. GetInfo, xmlOpenFile and UnlockButton
                // enable them again once there is something to act on.
                tabSIM2.IsEnabled = true;
                btnOpenFile.IsEnabled = false;
                imgOpenFile.Opacity = 0.4;
                btnSaveFile.IsEnabled = false;
                imgSaveFile.Opacity = 0.4;
                btnUpModem.IsEnabled = false;
                imgUpModem.Opacity = 0.4;
                btnDownModem.IsEnabled = false;
                imgDownModem.Opacity = 0.4;
                btnOpenFileRemote.IsEnabled = false;
                imgOpenFileRemote.Opacity = 0.4;
                btnSaveFileRemote.IsEnabled = false;
                imgSaveFileRemote.Opacity = 0.4;
                btnUpModemRemote.IsEnabled = false;
                imgUpModemRemote.Opacity = 0.4;
                btnDownModemRemote.IsEnabled = false;
                imgDownModemRemote.Opacity = 0.4;
                TextBoxAddr.IsEnabled = false;
                TextBoxTime.IsEnabled = false;
                btnConnectModemRemote.IsEnabled = false;
                imgConnectModemRemote.Opacity = 0.4;
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Сделать доступной кнопку выбора соединения с модемом
        /// </summary>
        private void AutoButtonEnable(Boolean enable)
        {
            try
            {
                // The label, combo box and icon are enabled or disabled together, with the icon
                // dimmed to 0.4 when disabled.
                if (!enable)
                {
                    ComboBoxCOMPort.IsEnabled = false;
                    txtPort.IsEnabled = false;
                    imgPort.Opacity = 0.4;
                }
                else
                {
                    ComboBoxCOMPort.IsEnabled = true;
                    txtPort.IsEnabled = true;
                    imgPort.Opacity = 1;
                }
            }
            catch
            {
            }
        }

        #region CheckTextBox
        private String CheckDigit(String s) 
        {
            // The string is scanned left to right and each non-digit met is removed. Char.IsDigit
            // accepts any Unicode decimal digit, not only 0 to 9.
            for (int i = 0; i < s.Length; i++)
            {
                if (!Char.IsDigit(s[i]))
                {
                    s = s.Remove(i, 1);
                }
            }
            return s;
        }       
        /// <summary>
        /// Изменение параметров подключения к серверу
        /// </summary>
        private void TextBoxIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit forces ConnectServer to open a new server connection.
            ChangeRemoteAddr = true;
        }

        /// <summary>
        /// Изменение параметров подключения к серверу
        /// </summary>
        private void TextBoxPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            ChangeRemoteAddr = true;
        }
        #endregion

        #region GetIP
        private Boolean GetConnectionIPAddress(String serverIPOrNameOrURL, out string strIPAddress)
        {
            Boolean toReturn = false;
            IPHostEntry host = null;
            IPAddress hostIPA = null;
            try
            {
                // Scheme prefixes, written with forward slashes or backslashes, are stripped by
                // replacing them with nothing. A path after the host is not removed.
                serverIPOrNameOrURL = serverIPOrNameOrURL.Replace("http://", null);
                serverIPOrNameOrURL = serverIPOrNameOrURL.Replace("https://", null);
                serverIPOrNameOrURL = serverIPOrNameOrURL.Replace("http:\\\\", null);
                serverIPOrNameOrURL = serverIPOrNameOrURL.Replace("https:\\\\", null);
                
                // A literal IPv4 or IPv6 address is used as it is.
                if (!IPAddress.TryParse(serverIPOrNameOrURL, out hostIPA))
                {
                    // Otherwise the name is resolved by DNS. A single result is taken whatever its
                    // address family, and from several results the first IPv4 address is chosen.
                    host = Dns.GetHostEntry(serverIPOrNameOrURL);
                    if (host != null && host.AddressList != null
                        && host.AddressList.Length > 0)
                    {
                        if (host.AddressList.Length == 1)
                        {
                            hostIPA = host.AddressList[0];
                            toReturn = true;
                        }
                        else
                        {
                            foreach (IPAddress ipa in host.AddressList)
                            {
                                if (ipa.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    hostIPA = ipa;
                                    toReturn = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    toReturn = true;
                }
            }
            catch
            {
                // A lookup failure leaves the result false and puts the loopback address into the
                // out value.
                hostIPA = IPAddress.Parse("127.0.0.1");
            }
            finally
            {
                // The out string is filled in the finally block, so every path that reaches it
                // assigns the value.
                strIPAddress = hostIPA.ToString();
            }
            return toReturn;
        }
        #endregion

        #region RefreshProgressBar
        /// <summary>
        /// The bar steps from 1 to 100 with a sleep of waitvalue ms per step, so the whole run
        /// takes about 100 × waitvalue ms: 150 gives about 15 seconds, and 1 about 100 ms.
        /// </summary>
        private void ProgressBarRefresh(Int32 waitvalue)
        {
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.Minimum = 0;
            ProgressBar.Maximum = 100;
            ProgressBar.Value = 0;
            double i = 0;
            ProgressBar.Visibility = Visibility.Visible;
            // The method reads and writes ProgressBar properties directly, so it needs the UI
            // thread.
            UpdateProgressBarDelegate updProgress = new UpdateProgressBarDelegate(ProgressBar.SetValue);
            do
            {
                i += 1;
                this.Dispatcher.Invoke(updProgress, System.Windows.Threading.DispatcherPriority.Background, ProgressBar.ValueProperty, i);
                Thread.Sleep(waitvalue);
            } while (ProgressBar.Value != ProgressBar.Maximum);
            ProgressBar.Visibility = Visibility.Hidden;
        }

        private void ProgressBarStepRefresh()
        {
            // The whole loop is queued to the UI thread. It resets CMD.pbRefresh and then copies
            // that value into the bar every 100 ms until the bar reaches 100, which happens when a
            // worker sets pbRefresh to 100.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                CMD.pbRefresh = 0;
                ProgressBar.Visibility = Visibility.Visible;
                ProgressBar.Minimum = 0;
                ProgressBar.Maximum = 100;
                ProgressBar.Value = 0;
                double i = 0;
                ProgressBar.Visibility = Visibility.Visible;
                UpdateProgressBarDelegate updProgress = new UpdateProgressBarDelegate(ProgressBar.SetValue);
                do
                {
                    i = CMD.pbRefresh;
                    this.Dispatcher.Invoke(updProgress, System.Windows.Threading.DispatcherPriority.Background, ProgressBar.ValueProperty, i);
                    Thread.Sleep(100);
                } while (ProgressBar.Value < ProgressBar.Maximum);
                ProgressBar.Visibility = Visibility.Hidden;
            }));
        }
        #endregion

        #region Thread_ProgressBarRefresh
        // Объявление делегата для обновления значения в ProgressBar
        private delegate void UpdateProgressBarDelegate(System.Windows.DependencyProperty dp, Object value);
        #endregion
         
        #region StatusMessage
        /// <summary>
        /// Выводит строку сообщений в UIMessage
        /// </summary>
        private void StatusMessage(String message, Byte Status)
        {
            try
            {
                // The tooltip keeps the full text before any shortening.
                ImageMessage.ToolTip = message;
                // Texts of 50 characters or more are cut after the first semicolon, so an ErrorLog
                // message keeps only its first part in the label. Without a semicolon IndexOf
                // returns -1 and the whole label text is removed.
                if (message.Length >= 50)
                {
                    Int32 indx = message.IndexOf(";");
                    message = message.Remove(indx + 1, message.Length - indx - 1); ;
                }
                LabelMessage.Content = message;
                // Status 0 shows the apply icon, 1 the warning icon and 2 the stop icon. Other
                // values keep the previous icon.
                switch (Status)
                {
                    case 0:
                        {
                            ImageMessage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/apply.png"));
                            break;
                        }
                    case 1:
                        {
                            ImageMessage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/warning.png"));
                            break;
                        }
                    case 2:
                        {
                            ImageMessage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/stop.png"));
                            break;
                        }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region ErrorLog
        private void ErrorLog(UInt16 Code)
        {
            try
            {
                String s = "";
                // The low byte indexes ErrorDEVICE and the high byte indexes ErrorAPPLICATION.
                // Code 0x0305 looks up "[3]" in the application table and "[5]" in the device
                // table.
                Byte Code2 = (Byte)Code;
                Byte Code1 = (Byte)(Code >> 8);
                for (int j = 0; j < ErrorAPPLICATION.Length; j++)
                {
                    // Matching includes the brackets, so "[1]" does not match "[10]". A code
                    // missing from a table adds nothing.
                    if (ErrorAPPLICATION[j].IndexOf("[" + Convert.ToString(Code1) + "]") > -1)
                    {
                        s = ErrorAPPLICATION[j];
                    }
                }
                for (int j = 0; j < ErrorDEVICE.Length; j++)
                {
                    if (ErrorDEVICE[j].IndexOf("[" + Convert.ToString(Code2) + "]") > -1)
                    {
                        // The device text is appended after "; ", so without an application match
                        // the message starts with that separator.
                        s = s + "; " + ErrorDEVICE[j] + ";";
                    }
                }
                // Every error also resets the panels and disables the operation buttons.
                HideExp();
                StatusMessage(s, 2);
            }
            catch (Exception ex)
            {
                // Only a failure while building the message shows a message box.
                MessageBox.Show(ex.Message);
            }
        }

        private void ErrorLog(Byte Code)
        {
            try
            {
                String s = "";

                // Byte codes, such as the result of the server connect, are looked up in the
                // device table only, so code 5 shows entry [5].
                Byte Code2 = Code;  
                for (int i = 0; i < ErrorDEVICE.Length; i++)
                {
                    if (ErrorDEVICE[i].IndexOf("[" + Convert.ToString(Code2) + "]") > -1)
                    {
                        s = ErrorDEVICE[i] + ";";
                    }
                }
                HideExp();
                StatusMessage(s, 2);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region WindowEvents
        /// <summary>
        /// Головное окно загрузилось
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ComboBoxCOMPort.Items.Count == 0)
            {
                StatusMessage("COM-порт не найден!", 1);
            }

            // Port polling every second starts at once. The logo timer waits 5000 ms before
            // LogoTimeTickAction switches it to the fast fade rate.
            CheckPortTimer.AutoReset = true;
            CheckPortTimer.Interval = 1000;
            CheckPortTimer.Elapsed += new ElapsedEventHandler(CheckPortTimeTickAction);
            CheckPortTimer.Start();
            LogoTimer.AutoReset = true;
            LogoTimer.Interval = 5000;
            LogoTimer.Elapsed += new ElapsedEventHandler(LogoTimeTickAction);
            LogoTimer.Start();
        }

        /// <summary>
        /// Таймер проверки COM-порта, если ComboBoxCOMPort пуст
        /// </summary>
        private void CheckPortTimeTickAction(Object sender, ElapsedEventArgs e)          // Для WPF
        {
            try
            {
                // The timer is stopped during the scan so a slow scan does not overlap the next
                // tick, and it is restarted at the end.
                CheckPortTimer.Stop();
                foreach (string COMPortNames in SerialPort.GetPortNames())
                {
                    // When ports are already listed, only names absent from ComPorts are added, to
                    // both the combo box and ComPorts at the same new index.
                    if (ComboBoxCOMPort.Items.Count != 0)
                    {
                        Boolean IsFound = true;
                        for (int i = 0; i < ComPorts.Length; i++)
                        {
                            if (ComPorts[i] == COMPortNames) IsFound = false;
                        }
                        if (IsFound)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                ComboBoxCOMPort.Items.Add(COMPortNames);
                                Array.Resize(ref ComPorts, ComPorts.Length + 1);
                                ComPorts[ComPorts.Length - 1] = COMPortNames;
                            }));
                        }
                    }
                    else
                    {
                        // When the list is empty, ComPorts is reset to this one name and the user
                        // is told that no modem is connected.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            Array.Resize(ref ComPorts, 1);
                            ComPorts[0] = COMPortNames;
                            ComboBoxCOMPort.Items.Add(COMPortNames);
                            StatusMessage("Модем не подключен", 2);
                        }));
                    }
                }
            }
            catch
            {
            }
            CheckPortTimer.Start();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Configuration mode is left and the port and server are closed before the
                // settings are saved.
                CMD.ConfigurationMode(ModemModel, false);
                CloseCOMPort();
                CMD.RemoteServerClose();
                Properties.Settings.Default.IP = TextBoxIP.Text;
                if (Int32.TryParse(TextBoxPort.Text, out Int32 port)) Properties.Settings.Default.Port = port;          // пустое поле: прежнее значение
                Properties.Settings.Default.Serial = TextBoxAddr.Text;
                if (Int32.TryParse(TextBoxTime.Text, out Int32 timeout)) Properties.Settings.Default.Timeout = timeout;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }
        #endregion

        #region TestSiiiiiiitGarnonex
        private String GetGarnonexViews() 
        {
            String url = "http://192.168.1.1/debug?data";
            String source = string.Empty;
            String regex = "075C14EF";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Encoding enc = System.Text.Encoding.GetEncoding(1251); // Windows-1251 
            StreamReader loResponseStream = new StreamReader (response.GetResponseStream(), enc);
            source = loResponseStream.ReadToEnd();
            Match match = Regex.Match(source, regex);

            return match.Groups[1].ToString();
        }
        #endregion

        #region CheckModels
        /// <summary>
        /// Проверка железа:
        /// режимы работы ( 1 SIM / 2 SIM / GSM ... )
        /// с поддержкой GPS
        /// 4G
        /// </summary>
        private void CheckGPS()
        {
            // A make name without "GPRS" is treated as a GPS-capable model. The search is
            // case-sensitive.
            if (ModemInfo.nameMake.IndexOf("GPRS") == -1) receiverGPS = true;
            else receiverGPS = false;
        }

        private void Check4G()
        {
            // A make name that contains "4G" marks a 4G model.
            if (ModemInfo.nameMake.IndexOf("4G") != -1) model4G = true;
            else model4G = false;
        }
        #endregion

        #region 4G//////////////////////////////////////////////////////////////////////
        private Boolean GetStateBit(Byte value, Byte bit)
        {
            Boolean ret = false;
            Int32 data = 0;
            // This tests one bit. Value 5 (binary 101) with bit 2 gives 5 & 4 = 4, so the result
            // is true; with bit 1 it gives 0, so false.
            data = ((value & (1 << bit)));
            if (data > 0) ret = true;
            return ret;
        }

        private void GetCheckBoxState(ref Byte value, Byte bit, CheckBox checkBox)
        {
            int data = 1;
            Boolean ret = false; 
            if (checkBox.IsChecked == true) ret = true; 
            data = data << bit;
            // The bit is cleared first and then set only when the box is checked, so other bits
            // are kept. Value 0x0F with bit 1 unchecked becomes 0x0D.
            value &= (Byte)(~data);
            if (ret)
            {
                value |= (Byte)data;
            }
        }

        private void SetCheckExpIOT(Byte mode, Byte band)
        {
            // Mode bits 0 to 2 and band bits 0 to 5 map to the checkboxes in the order listed
            // here. GetCheckExpIOT must use the same bit numbers.
            expIOTDCS1800.IsChecked = GetStateBit(mode, 0);
            expIOTEGSM900.IsChecked = GetStateBit(mode, 1);
            expIOTPGSM900.IsChecked = GetStateBit(mode, 2);
            expIOTBAND1.IsChecked = GetStateBit(band, 0);
            expIOTBAND3.IsChecked = GetStateBit(band, 1);
            expIOTBAND5.IsChecked = GetStateBit(band, 2);
            expIOTBAND8.IsChecked = GetStateBit(band, 3);
            expIOTBAND20.IsChecked = GetStateBit(band, 4);
            expIOTBAND28.IsChecked = GetStateBit(band, 5);
        }

        private void GetCheckExpIOT(out Byte mode, out Byte band)
        {
            // Both masks start at 0, so unchecked boxes leave their bits clear. With DCS1800 and
            // PGSM900 checked, mode becomes 1 + 4 = 5.
            mode = 0;
            band = 0;
            GetCheckBoxState(ref mode, 0, expIOTDCS1800);
            GetCheckBoxState(ref mode, 1, expIOTEGSM900);
            GetCheckBoxState(ref mode, 2, expIOTPGSM900);
            GetCheckBoxState(ref band, 0, expIOTBAND1);
            GetCheckBoxState(ref band, 1, expIOTBAND3);
            GetCheckBoxState(ref band, 2, expIOTBAND5);
            GetCheckBoxState(ref band, 3, expIOTBAND8);
            GetCheckBoxState(ref band, 4, expIOTBAND20);
            GetCheckBoxState(ref band, 5, expIOTBAND28);
        }
        #endregion
    }
}
