/*
 * Registers the user-interface texts for the main window and for the scheduling tab in a table of
 * string arrays, six languages per entry. Both methods take the same table `t` and the delegate
 * `add`, and pass them unchanged to `add` once per entry. Neither method reads the table or keeps
 * state, so the result depends only on which entries are passed and on what `add` does with them.
 * Many entries are fragments rather than whole messages: trailing spaces, colons, a final "v" or
 * an embedded line break show where other text is meant to be joined on.
 */
using System;
using System.Collections.Generic;

namespace WelleVik
{
    internal static partial class LocalizationStrings
    {
        /// <summary>
        /// Supplies the main window's texts: the window title, the update-check states, the licence
        /// and trial banners, the backup result labels, the email messages, the activation panel
        /// and the main command buttons. Each entry is one `add` call, so adding a text means
        /// adding one more call with all six columns filled.
        /// </summary>
        private static void PopulateMainWindowChrome(Dictionary<String, String[]> t, Localization.AddDelegate add)
        {
            // Every call lists its strings in a fixed column order: Italian, English, French,
            // German, Chinese, Korean. A missing or swapped column shifts every language after it.
            add(t, "GESTIONE AVANZATA SALVATAGGI", "ADVANCED BACKUP MANAGEMENT", "GESTION AVANCÉE DES SAUVEGARDES", "ERWEITERTE SICHERUNGSVERWALTUNG", "高级备份管理", "고급 백업 관리");
            // The ellipsis marks a check that is still running, as opposed to the final update
            // states further down.
            add(t, "Aggiornamenti: controllo...", "Updates: checking...", "Mises à jour : vérification...", "Updates: wird geprüft...", "更新：检查中...", "업데이트: 확인 중...");
            add(t, "SCARICA AGGIORNAMENTO", "DOWNLOAD UPDATE", "TÉLÉCHARGER LA MISE À JOUR", "UPDATE HERUNTERLADEN", "下载更新", "업데이트 다운로드");
            // The trailing line break is kept in every column, so any text joined after this
            // message starts on its own line in every language.
            add(t, "Impossibile aprire il collegamento.\r\n", "Unable to open the link.\r\n", "Impossible d'ouvrir le lien.\r\n", "Der Link kann nicht geöffnet werden.\r\n", "无法打开链接。\r\n", "링크를 열 수 없습니다.\r\n");
            // The embedded line break puts the "Updates:" label on one line and the state in
            // capitals on the next; the three entries after this one use the same two-line
            // pattern.
            add(t, "Aggiornamenti:\r\nCONNESSIONE NON DISPONIBILE", "Updates:\r\nCONNECTION NOT AVAILABLE", "Mises à jour :\r\nCONNEXION NON DISPONIBLE", "Updates:\r\nVERBINDUNG NICHT VERFÜGBAR", "更新：\r\n无可用连接", "업데이트:\r\n연결할 수 없음");
            add(t, "Aggiornamenti:\r\nSERVER NON RAGGIUNGIBILE", "Updates:\r\nSERVER UNREACHABLE", "Mises à jour :\r\nSERVEUR INACCESSIBLE", "Updates:\r\nSERVER NICHT ERREICHBAR", "更新：\r\n无法访问服务器", "업데이트:\r\n서버에 연결할 수 없음");
            add(t, "Aggiornamenti:\r\nDATI NON VALIDI", "Updates:\r\nINVALID DATA", "Mises à jour :\r\nDONNÉES NON VALIDES", "Updates:\r\nUNGÜLTIGE DATEN", "更新：\r\n数据无效", "업데이트:\r\n잘못된 데이터");
            add(t, "Aggiornamenti:\r\nVERIFICA NON DISPONIBILE", "Updates:\r\nCHECK NOT AVAILABLE", "Mises à jour :\r\nVÉRIFICATION NON DISPONIBLE", "Updates:\r\nPRÜFUNG NICHT VERFÜGBAR", "更新：\r\n检查不可用", "업데이트:\r\n확인 불가");
            // Ends with a bare "v" so that the version digits joined after it read as "v" plus the
            // number. The same holds for the next entry, which reports that the installed version
            // is current.
            add(t, "NUOVA VERSIONE:\r\nv", "NEW VERSION:\r\nv", "NOUVELLE VERSION :\r\nv", "NEUE VERSION:\r\nv", "新版本：\r\nv", "새 버전:\r\nv");
            add(t, "Versione aggiornata:\r\nv", "Up to date:\r\nv", "Version à jour :\r\nv", "Aktuelle Version:\r\nv", "已是最新版本：\r\nv", "최신 버전:\r\nv");
            add(t, "LICENZA ATTIVA SU QUESTO COMPUTER", "LICENSE ACTIVE ON THIS COMPUTER", "LICENCE ACTIVE SUR CET ORDINATEUR", "LIZENZ AUF DIESEM COMPUTER AKTIV", "此计算机上的许可证已激活", "이 컴퓨터에서 라이선스 활성화됨");
            add(t, "VERSIONE DI PROVA SCADUTA - È NECESSARIA L'ATTIVAZIONE", "TRIAL VERSION EXPIRED - ACTIVATION REQUIRED", "VERSION D'ESSAI EXPIRÉE - ACTIVATION NÉCESSAIRE", "TESTVERSION ABGELAUFEN - AKTIVIERUNG ERFORDERLICH", "试用版已过期 — 需要激活", "체험판이 만료됨 - 활성화 필요");
            // This entry and the next are pieces of one banner. Joined as "TRIAL VERSION - Days
            // remaining: " + count + " - Expiry: " + date, they read as one line. The leading
            // space in the next entry keeps it from running into the number.
            add(t, "VERSIONE DI PROVA - Giorni rimanenti: ", "TRIAL VERSION - Days remaining: ", "VERSION D'ESSAI - Jours restants : ", "TESTVERSION - Verbleibende Tage: ", "试用版 — 剩余天数：", "체험판 - 남은 일수: ");
            add(t, " - Scadenza: ", " - Expiry: ", " - Expiration : ", " - Ablauf: ", " — 到期时间：", " - 만료: ");
            // The single words from here to "Backup in progress" describe the state of a run and
            // its outcome.
            add(t, "Stato", "Status", "État", "Status", "状态", "상태");
            add(t, "CONFIGURAZIONE IN USO: ", "CONFIGURATION IN USE: ", "CONFIGURATION UTILISÉE : ", "VERWENDETE KONFIGURATION: ", "使用中的配置：", "사용 중인 구성: ");
            add(t, "Predefinita", "Default", "Par défaut", "Standard", "默认", "기본값");
            add(t, "Pronto", "Ready", "Prêt", "Bereit", "就绪", "준비");
            add(t, "Completato", "Completed", "Terminé", "Abgeschlossen", "已完成", "완료됨");
            add(t, "Completato con errori", "Completed with errors", "Terminé avec des erreurs", "Mit Fehlern abgeschlossen", "已完成但有错误", "오류와 함께 완료됨");
            add(t, "Interrotto", "Interrupted", "Interrompu", "Unterbrochen", "已中断", "중단됨");
            add(t, "Fallito", "Failed", "Échoué", "Fehlgeschlagen", "失败", "실패");
            add(t, "Backup in corso", "Backup in progress", "Sauvegarde en cours", "Sicherung läuft", "备份进行中", "백업 진행 중");
            // Each label ends in a colon and a space so that its value can follow directly. The
            // French column puts a space before the colon, as French typography requires.
            add(t, "Esito: ", "Result: ", "Résultat : ", "Ergebnis: ", "结果：", "결과: ");
            add(t, "Inizio: ", "Start: ", "Début : ", "Beginn: ", "开始：", "시작: ");
            add(t, "Fine: ", "End: ", "Fin : ", "Ende: ", "结束：", "종료: ");
            add(t, "Sorgenti: ", "Sources: ", "Sources : ", "Quellen: ", "源：", "소스: ");
            add(t, "Destinazione: ", "Destination: ", "Destination : ", "Ziel: ", "目标：", "대상: ");
            add(t, "Segnalazioni rilevate: ", "Issues detected: ", "Problèmes détectés : ", "Erkannte Meldungen: ", "检测到的问题：", "감지된 문제: ");
            add(t, "Dettaglio: ", "Detail: ", "Détail : ", "Detail: ", "详情：", "세부 정보: ");
            add(t, "Esito backup ZalnoNia", "WelleVik result", "Résultat de la sauvegarde ZalnoNia", "ZalnoNia-Sicherungsergebnis", "ZalnoNia 备份结果", "ZalnoNia 백업 결과");
            // The trailing space keeps the joined recipient text apart from "to".
            add(t, "Mail di esito inviata a ", "Result email sent to ", "E-mail de résultat envoyé à ", "Ergebnis-E-Mail gesendet an ", "结果邮件已发送至 ", "결과 메일 전송 대상: ");
            add(t, "ERRORE INVIO MAIL: ", "EMAIL SEND ERROR: ", "ERREUR D'ENVOI DE L'E-MAIL : ", "FEHLER BEIM E-MAIL-VERSAND: ", "邮件发送错误：", "메일 전송 오류: ");
            // Also ends with "v", so the version number follows it without a space.
            add(t, "Questa è una mail di prova inviata da WelleVik v", "This is a test email sent by WelleVik v", "Ceci est un e-mail de test envoyé par WelleVik v", "Dies ist eine Test-E-Mail, gesendet von WelleVik v", "这是由 WelleVik v", "이것은 WelleVik v");
            add(t, "Mail di prova inviata correttamente.", "Test email sent successfully.", "E-mail de test envoyé avec succès.", "Test-E-Mail erfolgreich gesendet.", "测试邮件已成功发送。", "테스트 메일이 성공적으로 전송되었습니다.");
            add(t, "Errore invio mail", "Error sending email", "Erreur d'envoi de l'e-mail", "Fehler beim E-Mail-Versand", "邮件发送错误", "메일 전송 오류");
            // The entries from here to "DEACTIVATE LICENSE" label the activation panel: the
            // machine code with its copy and save buttons, and the counter-code field with its
            // paste and load buttons.
            add(t, "Codice univoco di questo computer", "Unique code for this computer", "Code unique de cet ordinateur", "Eindeutiger Code dieses Computers", "此计算机的唯一代码", "이 컴퓨터의 고유 코드");
            add(t, "COPIA CODICE", "COPY CODE", "COPIER LE CODE", "CODE KOPIEREN", "复制代码", "코드 복사");
            add(t, "SALVA CODICE MACCHINA", "SAVE MACHINE CODE", "ENREGISTRER LE CODE MACHINE", "MASCHINENCODE SPEICHERN", "保存机器码", "머신 코드 저장");
            add(t, "Codice macchina copiato negli appunti.", "Machine code copied to clipboard.", "Code machine copié dans le presse-papiers.", "Maschinencode in die Zwischenablage kopiert.", "机器码已复制到剪贴板。", "머신 코드가 클립보드에 복사되었습니다.");
            add(t, "Attivazione", "Activation", "Activation", "Aktivierung", "激活", "활성화");
            add(t, "Controcodice di attivazione fornito da ZalnoNia", "Activation counter-code provided by ZalnoNia", "Contre-code d'activation fourni par ZalnoNia", "Von ZalnoNia bereitgestellter Freischaltcode", "ZalnoNia 提供的激活反代码", "ZalnoNia에서 제공한 활성화 인증 코드");
            add(t, "INCOLLA APPUNTI", "PASTE FROM CLIPBOARD", "COLLER LE PRESSE-PAPIERS", "AUS ZWISCHENABLAGE EINFÜGEN", "粘贴剪贴板内容", "클립보드 붙여넣기");
            add(t, "CARICA DA FILE", "LOAD FROM FILE", "CHARGER DEPUIS UN FICHIER", "AUS DATEI LADEN", "从文件加载", "파일에서 불러오기");
            add(t, "ATTIVA QUESTO COMPUTER", "ACTIVATE THIS COMPUTER", "ACTIVER CET ORDINATEUR", "DIESEN COMPUTER AKTIVIEREN", "激活此计算机", "이 컴퓨터 활성화");
            add(t, "DISATTIVA LICENZA", "DEACTIVATE LICENSE", "DÉSACTIVER LA LICENCE", "LIZENZ DEAKTIVIEREN", "停用许可证", "라이선스 비활성화");
            // This paragraph and the next end with a line break so that they can be joined with
            // the third into one block of help text. The third has no final break. The figures
            // written here (10 days, 1 GB) are only display text, and editing them changes nothing
            // else in this file.
            add(t, "Il programma funziona in modalita di prova per 10 giorni dal primo avvio. Durante la prova ogni backup e limitato a 1 GB per esecuzione. Dopo la scadenza e necessaria l'attivazione.\r\n", "The program runs in trial mode for 10 days from the first launch. During the trial each backup is limited to 1 GB per run. After expiry, activation is required.\r\n", "Le programme fonctionne en mode d'essai pendant 10 jours à partir du premier lancement. Pendant l'essai, chaque sauvegarde est limitée à 1 Go par exécution. Après l'expiration, l'activation est requise.\r\n", "Das Programm läuft ab dem ersten Start 10 Tage im Testmodus. Während der Testphase ist jede Sicherung auf 1 GB pro Ausführung begrenzt. Nach Ablauf ist eine Aktivierung erforderlich.\r\n", "程序自首次启动起以试用模式运行 10 天。试用期间每次备份限制为 1 GB。试用期结束后需要激活。\r\n", "프로그램은 처음 실행한 후 10일 동안 체험판 모드로 작동합니다. 체험판에서는 실행당 백업이 1GB로 제한됩니다. 만료 후에는 활성화가 필요합니다.\r\n");
            add(t, "Invia il codice macchina a ZalnoNia e inserisci il controcodice ricevuto. Il controcodice funziona esclusivamente su questo PC.\r\n", "Send the machine code to ZalnoNia and enter the counter-code you receive. The counter-code only works on this PC.\r\n", "Envoyez le code machine à ZalnoNia et saisissez le contre-code reçu. Le contre-code fonctionne uniquement sur ce PC.\r\n", "Senden Sie den Maschinencode an ZalnoNia und geben Sie den erhaltenen Freischaltcode ein. Der Freischaltcode funktioniert nur auf diesem PC.\r\n", "将机器码发送给 ZalnoNia，并输入收到的激活反代码。该反代码仅适用于此电脑。\r\n", "머신 코드를 ZalnoNia에 보내고 받은 인증 코드를 입력하세요. 인증 코드는 이 PC에서만 작동합니다.\r\n");
            add(t, "La sostituzione del disco di sistema o una reinstallazione di Windows che modifica l'identità del computer può richiedere una nuova attivazione.", "Replacing the system disk or reinstalling Windows in a way that changes the computer's identity may require a new activation.", "Le remplacement du disque système ou une réinstallation de Windows qui modifie l'identité de l'ordinateur peut nécessiter une nouvelle activation.", "Der Austausch der Systemfestplatte oder eine Windows-Neuinstallation, die die Identität des Computers ändert, kann eine erneute Aktivierung erfordern.", "更换系统磁盘或重新安装 Windows 导致计算机标识发生变化时，可能需要重新激活。", "시스템 디스크를 교체하거나 컴퓨터 ID를 변경하는 방식으로 Windows를 재설치하면 새로운 활성화가 필요할 수 있습니다.");
            // A dialog filter string made of description|pattern pairs, all separated by "|". Only
            // the descriptions are translated. The patterns "*.emmemachine" and "*.txt" stay
            // identical in every column, and the number of "|"-separated parts must stay even or
            // the filter format is broken.
            add(t, "Codice macchina ZalnoNia (*.emmemachine)|*.emmemachine|File di testo (*.txt)|*.txt", "ZalnoNia machine code (*.emmemachine)|*.emmemachine|Text file (*.txt)|*.txt", "Code machine ZalnoNia (*.emmemachine)|*.emmemachine|Fichier texte (*.txt)|*.txt", "ZalnoNia-Maschinencode (*.emmemachine)|*.emmemachine|Textdatei (*.txt)|*.txt", "ZalnoNia 机器码 (*.emmemachine)|*.emmemachine|文本文件 (*.txt)|*.txt", "ZalnoNia 머신 코드(*.emmemachine)|*.emmemachine|텍스트 파일(*.txt)|*.txt");
            // The same filter layout with three pairs, the last one accepting any file. As above,
            // only the text before each pattern is translated.
            add(t, "Controcodice ZalnoNia (*.emmeactivation)|*.emmeactivation|File di testo (*.txt)|*.txt|Tutti i file (*.*)|*.*", "ZalnoNia counter-code (*.emmeactivation)|*.emmeactivation|Text file (*.txt)|*.txt|All files (*.*)|*.*", "Contre-code ZalnoNia (*.emmeactivation)|*.emmeactivation|Fichier texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*", "ZalnoNia-Freischaltcode (*.emmeactivation)|*.emmeactivation|Textdatei (*.txt)|*.txt|Alle Dateien (*.*)|*.*", "ZalnoNia 激活反代码 (*.emmeactivation)|*.emmeactivation|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", "ZalnoNia 인증 코드(*.emmeactivation)|*.emmeactivation|텍스트 파일(*.txt)|*.txt|모든 파일(*.*)|*.*");
            add(t, "Attivazione completata correttamente su questo computer.", "Activation completed successfully on this computer.", "Activation réussie sur cet ordinateur.", "Aktivierung auf diesem Computer erfolgreich abgeschlossen.", "已在此计算机上成功完成激活。", "이 컴퓨터에서 활성화가 성공적으로 완료되었습니다.");
            // Worded as a yes/no question. The next entry is the matching confirmation after the
            // licence has been deactivated.
            add(t, "Vuoi disattivare la licenza su questo computer?", "Do you want to deactivate the license on this computer?", "Voulez-vous désactiver la licence sur cet ordinateur ?", "Möchten Sie die Lizenz auf diesem Computer deaktivieren?", "是否要在此计算机上停用许可证？", "이 컴퓨터에서 라이선스를 비활성화하시겠습니까?");
            add(t, "Licenza disattivata.", "License deactivated.", "Licence désactivée.", "Lizenz deaktiviert.", "许可证已停用。", "라이선스가 비활성화되었습니다.");
            // Upper-case labels for the main command buttons. "BACKUP PROFILES" is quoted word for
            // word inside the scheduling help text below, so renaming this button in any language
            // also means editing that help text in the same language.
            add(t, "SALVA CONFIGURAZIONE", "SAVE CONFIGURATION", "ENREGISTRER LA CONFIGURATION", "KONFIGURATION SPEICHERN", "保存配置", "구성 저장");
            add(t, "PROFILI BACKUP", "BACKUP PROFILES", "PROFILS DE SAUVEGARDE", "SICHERUNGSPROFILE", "备份配置文件", "백업 프로필");
            add(t, "AVVIA BACKUP", "START BACKUP", "DÉMARRER LA SAUVEGARDE", "SICHERUNG STARTEN", "开始备份", "백업 시작");
            add(t, "REGISTRO", "REGISTER", "REGISTRE", "PROTOKOLL", "活动记录", "레지스터");
            add(t, "LOG TECNICO", "TECHNICAL LOG", "JOURNAL TECHNIQUE", "TECHNISCHES PROTOKOLL", "技术日志", "기술 로그");
            add(t, "TERMINA OPERAZIONE", "STOP OPERATION", "ARRÊTER L'OPÉRATION", "VORGANG BEENDEN", "终止操作", "작업 중지");
            add(t, "ESCI", "EXIT", "QUITTER", "BEENDEN", "退出", "종료");
        }
        /// <summary>
        /// Supplies the texts of the scheduling tab: the section headers, the three frequency
        /// choices, the help paragraphs and the seven weekday names. It works the same way as the
        /// main-window method, with one `add` call per entry and the same column order.
        /// </summary>
        private static void PopulateScheduleTab(Dictionary<String, String[]> t, Localization.AddDelegate add)
        {
            add(t, "Frequenza dei salvataggi", "Backup frequency", "Fréquence des sauvegardes", "Sicherungshäufigkeit", "备份频率", "백업 빈도");
            // Upper case like the other toggle and button labels in this file.
            add(t, "ABILITA PIANIFICAZIONE AUTOMATICA", "ENABLE AUTOMATIC SCHEDULING", "ACTIVER LA PLANIFICATION AUTOMATIQUE", "AUTOMATISCHE PLANUNG AKTIVIEREN", "启用自动计划", "자동 예약 사용");
            // The three frequency choices. Their wording reappears inside the help paragraphs
            // below ("One-time run" in both the one-time note and the "How it works" text), so the
            // names must be kept consistent within each language.
            add(t, "Giornaliera", "Daily", "Quotidienne", "Täglich", "每天", "매일");
            add(t, "Settimanale", "Weekly", "Hebdomadaire", "Wöchentlich", "每周", "매주");
            add(t, "Esecuzione singola", "One-time run", "Exécution unique", "Einmalige Ausführung", "单次运行", "일회성 실행");
            add(t, "Profilo pianificato", "Scheduled profile", "Profil planifié", "Geplantes Profil", "已计划的配置文件", "예약된 프로필");
            // The parenthesis says that the profile carries its own sources and destination, which
            // the help text below repeats.
            add(t, "Questo profilo (sorgenti e destinazione indipendenti)", "This profile (independent sources and destination)", "Ce profil (sources et destination indépendantes)", "Dieses Profil (unabhängige Quellen und Ziel)", "此配置文件（独立的源和目标）", "이 프로필(독립적인 소스 및 대상)");
            add(t, "Frequenza", "Frequency", "Fréquence", "Häufigkeit", "频率", "빈도");
            add(t, "Orari", "Times", "Horaires", "Uhrzeiten", "时间", "시간");
            add(t, "Giorni della settimana", "Days of the week", "Jours de la semaine", "Wochentage", "星期几", "요일");
            // The example lists three 24-hour times in HH:mm, separated by a comma and a space.
            // The format and the examples are identical in every column, so only the surrounding
            // sentence is translated.
            add(t, "Questa pianificazione appartiene solo al profilo corrente. Inserire uno o più orari nel formato HH:mm, separati da virgola. Esempio: 02:00, 04:00, 21:00.", "This schedule belongs only to the current profile. Enter one or more times in HH:mm format, separated by commas. Example: 02:00, 04:00, 21:00.", "Cette planification appartient uniquement au profil actuel. Saisissez un ou plusieurs horaires au format HH:mm, séparés par des virgules. Exemple : 02:00, 04:00, 21:00.", "Dieser Zeitplan gehört nur zum aktuellen Profil. Geben Sie eine oder mehrere Uhrzeiten im Format HH:mm ein, durch Kommas getrennt. Beispiel: 02:00, 04:00, 21:00.", "此计划仅属于当前配置文件。请输入一个或多个 HH:mm 格式的时间，用逗号分隔。例如：02:00, 04:00, 21:00。", "이 일정은 현재 프로필에만 적용됩니다. HH:mm 형식으로 하나 이상의 시간을 쉼표로 구분하여 입력하세요. 예: 02:00, 04:00, 21:00.");
            add(t, "Data e ora per esecuzione singola", "Date and time for one-time run", "Date et heure pour l'exécution unique", "Datum und Uhrzeit für einmalige Ausführung", "单次运行的日期和时间", "일회성 실행 날짜 및 시간");
            // Refers to the "One-time run" choice by its exact label in each language, matching
            // the entry for that choice above.
            add(t, "Data e ora sono sempre modificabili, ma vengono usate soltanto scegliendo Esecuzione singola. Dopo l'avvio programmato, l'attività resta registrata come esecuzione unica.", "Date and time can always be edited, but are only used when One-time run is selected. After the scheduled start, the activity remains recorded as a one-time run.", "La date et l'heure sont toujours modifiables, mais ne sont utilisées qu'en choisissant Exécution unique. Après le démarrage programmé, l'activité reste enregistrée comme exécution unique.", "Datum und Uhrzeit können jederzeit geändert werden, werden aber nur bei Auswahl von Einmalige Ausführung verwendet. Nach dem geplanten Start bleibt die Aktivität als einmalige Ausführung erfasst.", "日期和时间始终可编辑，但仅在选择“单次运行”时使用。计划启动后，该活动仍会记录为单次运行。", "날짜와 시간은 항상 편집할 수 있지만 일회성 실행을 선택한 경우에만 사용됩니다. 예약된 시작 후에도 활동은 일회성 실행으로 기록됩니다.");
            add(t, "Come funziona", "How it works", "Fonctionnement", "So funktioniert es", "工作原理", "작동 방식");
            // Five lines joined by line breaks: a general note, one line for each frequency, and
            // the queuing rule for overlapping backups. Each column keeps the same line count and
            // order, and quotes the profiles button and the frequency names with the same wording
            // as their own entries.
            add(t, "Ogni profilo ha una pianificazione indipendente. Crea piu profili da PROFILI BACKUP per usare sorgenti, destinazioni e orari differenti.\r\nGiornaliera: esegue questo profilo ogni giorno agli orari indicati.\r\nSettimanale: usa i giorni selezionati.\r\nEsecuzione singola: una sola volta.\r\nSe due backup si sovrappongono, il secondo viene messo in coda.", "Each profile has an independent schedule. Create more profiles from BACKUP PROFILES to use different sources, destinations and times.\r\nDaily: runs this profile every day at the indicated times.\r\nWeekly: uses the selected days.\r\nOne-time run: only once.\r\nIf two backups overlap, the second is queued.", "Chaque profil a une planification indépendante. Créez plusieurs profils depuis PROFILS DE SAUVEGARDE pour utiliser des sources, destinations et horaires différents.\r\nQuotidienne : exécute ce profil chaque jour aux horaires indiqués.\r\nHebdomadaire : utilise les jours sélectionnés.\r\nExécution unique : une seule fois.\r\nSi deux sauvegardes se chevauchent, la seconde est mise en file d'attente.", "Jedes Profil hat einen unabhängigen Zeitplan. Erstellen Sie weitere Profile über SICHERUNGSPROFILE, um unterschiedliche Quellen, Ziele und Zeiten zu verwenden.\r\nTäglich: führt dieses Profil jeden Tag zu den angegebenen Zeiten aus.\r\nWöchentlich: verwendet die ausgewählten Tage.\r\nEinmalige Ausführung: nur einmal.\r\nWenn sich zwei Sicherungen überschneiden, wird die zweite in die Warteschlange gestellt.", "每个配置文件都有独立的计划。可从“备份配置文件”创建更多配置文件，以使用不同的源、目标和时间。\r\n每天：每天在指定时间运行此配置文件。\r\n每周：使用所选的日期。\r\n单次运行：仅运行一次。\r\n如果两次备份重叠，第二次将排队等待。", "각 프로필에는 독립적인 일정이 있습니다. 백업 프로필에서 프로필을 더 만들어 서로 다른 소스, 대상, 시간을 사용할 수 있습니다.\r\n매일: 지정된 시간에 매일 이 프로필을 실행합니다.\r\n매주: 선택한 요일을 사용합니다.\r\n일회성 실행: 한 번만 실행합니다.\r\n두 백업이 겹치면 두 번째 백업은 대기열에 들어갑니다.");
            // Weekday names listed Monday first through Sunday, one entry per day, in the same
            // column order as every other entry.
            add(t, "Lunedì", "Monday", "Lundi", "Montag", "星期一", "월요일");
            add(t, "Martedì", "Tuesday", "Mardi", "Dienstag", "星期二", "화요일");
            add(t, "Mercoledì", "Wednesday", "Mercredi", "Mittwoch", "星期三", "수요일");
            add(t, "Giovedì", "Thursday", "Jeudi", "Donnerstag", "星期四", "목요일");
            add(t, "Venerdì", "Friday", "Vendredi", "Freitag", "星期五", "금요일");
            add(t, "Sabato", "Saturday", "Samedi", "Samstag", "星期六", "토요일");
            add(t, "Domenica", "Sunday", "Dimanche", "Sonntag", "星期日", "일요일");
        }
    }
}
