/*
 * Registers the user-facing texts for the retention, preferences, help, tray, dialog and cloud
 * areas of the program, one phrase at a time, in six languages. Each private method receives the
 * shared Dictionary<string, string[]> t and a Localization.AddDelegate, and calls add once per
 * phrase, passing t and that phrase's texts. The methods keep no state of their own, so all they
 * contribute reaches t through add. Which of them run, and in what order, is decided by their
 * caller in another part of the partial static class LocalizationStrings.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace WelleVik
{
    internal static partial class LocalizationStrings
    {
        // ----- Conservazione -----
        private static void PopulateRetentionTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // Each call passes t followed by one phrase in six languages, always in the same
            // positions: Italian, English, French, German, Chinese, Korean. Every call in this
            // file keeps that order, so a new entry must list its texts the same way or they would
            // land in another language's slot.
            add(t, "Criterio di cancellazione dei backup",
                   "Backup deletion criterion",
                   "Critère de suppression des sauvegardes",
                   "Löschkriterium für Sicherungen",
                   "备份删除标准",
                   "백업 삭제 기준");
            // The wording stays all capitals in every language, in the same style as the other
            // button captions such as APRI MANUALE PDF, COLLEGA ACCOUNT and ANNULLA.
            add(t, "ABILITA CONSERVAZIONE AUTOMATICA",
                   "ENABLE AUTOMATIC RETENTION",
                   "ACTIVER LA CONSERVATION AUTOMATIQUE",
                   "AUTOMATISCHE AUFBEWAHRUNG AKTIVIEREN",
                   "启用自动保留",
                   "자동 보존 사용");
            // The three criterion descriptions share the form "label: effect". The French versions
            // put a space before the colon, as French typography requires, so their punctuation
            // differs from the other languages'.
            add(t, "Giorni: elimina i backup più vecchi del numero di giorni indicato",
                   "Days: deletes backups older than the specified number of days",
                   "Jours : supprime les sauvegardes plus anciennes que le nombre de jours indiqué",
                   "Tage: löscht Sicherungen, die älter als die angegebene Anzahl Tage sind",
                   "天数：删除早于指定天数的备份",
                   "일수: 지정된 일수보다 오래된 백업 삭제");
            add(t, "Numero di backup: conserva soltanto le copie più recenti",
                   "Backup count: keeps only the most recent copies",
                   "Nombre de sauvegardes : conserve uniquement les copies les plus récentes",
                   "Anzahl Sicherungen: behält nur die neuesten Kopien",
                   "备份数量：仅保留最新的副本",
                   "백업 수: 최신 사본만 유지");
            add(t, "Spazio residuo: elimina i backup più vecchi finché rimane lo spazio libero richiesto",
                   "Free space: deletes older backups until the required free space remains",
                   "Espace libre : supprime les sauvegardes les plus anciennes jusqu'à obtenir l'espace libre requis",
                   "Freier Speicherplatz: löscht ältere Sicherungen, bis der erforderliche freie Speicherplatz vorhanden ist",
                   "剩余空间：删除较旧的备份，直到剩余所需的可用空间",
                   "여유 공간: 필요한 여유 공간이 확보될 때까지 오래된 백업 삭제");
            // These three unit words follow, in order, the days, count and free-space criteria
            // described above.
            add(t, "giorni", "days", "jours", "Tage", "天", "일");
            // Chinese uses 个备份, which includes a measure word, so each unit is a complete
            // per-language phrase rather than one word with a shared ending.
            add(t, "backup", "backups", "sauvegardes", "Sicherungen", "个备份", "백업");
            add(t, "GB liberi", "GB free", "Go libres", "GB frei", "GB 可用空间", "GB 여유 공간");
            add(t, "Spiegazione", "Explanation", "Explication", "Erklärung", "说明", "설명");
            // Help text in four paragraphs separated by \r\n, with the same breaks in all six
            // languages. Its examples trace the criteria. With Days = 1, Backup_* sets older than
            // one day are deleted. With Count = 3, each run adds a new copy, and only after it
            // finishes are the three newest kept. The free-space rule never removes the newest
            // historical copy.
            add(t, "Giorni: con valore 1 vengono eliminati i set Backup_* più vecchi di un giorno.\r\nNumero di backup: con valore 3 ogni esecuzione crea una nuova copia e, solo dopo il completamento, vengono mantenute le 3 più recenti.\r\nSpazio residuo: elimina i set più vecchi fino a raggiungere lo spazio libero richiesto, anche su destinazioni NAS/UNC; la copia storica più recente non viene mai eliminata automaticamente.\r\nIl valore predefinito è 1. La modalità specchio resta una copia unica sincronizzata e non applica la conservazione storica. La cifratura per singolo file non crea set Backup_* e non applica questo criterio.",
                  "Days: with a value of 1, Backup_* sets older than one day are deleted.\r\nBackup count: with a value of 3, each run creates a new copy and, only after completion, the 3 most recent are kept.\r\nFree space: deletes older sets until the required free space is reached, even on NAS/UNC destinations; the most recent historical copy is never deleted automatically.\r\nThe default value is 1. Mirror mode remains a single synchronized copy and does not apply historical retention. Per-file encryption does not create Backup_* sets and does not apply this criterion.",
                  "Jours : avec la valeur 1, les ensembles Backup_* plus anciens qu'un jour sont supprimés.\r\nNombre de sauvegardes : avec la valeur 3, chaque exécution crée une nouvelle copie et, seulement après la fin, les 3 plus récentes sont conservées.\r\nEspace libre : supprime les ensembles les plus anciens jusqu'à atteindre l'espace libre requis, même sur des destinations NAS/UNC ; la copie historique la plus récente n'est jamais supprimée automatiquement.\r\nLa valeur par défaut est 1. Le mode miroir reste une copie unique synchronisée et n'applique pas la conservation historique. Le chiffrement par fichier ne crée pas d'ensembles Backup_* et n'applique pas ce critère.",
                  "Tage: Bei Wert 1 werden Backup_*-Sätze gelöscht, die älter als ein Tag sind.\r\nAnzahl Sicherungen: Bei Wert 3 erstellt jede Ausführung eine neue Kopie, und erst nach Abschluss werden die 3 neuesten behalten.\r\nFreier Speicherplatz: löscht ältere Sätze, bis der erforderliche freie Speicherplatz erreicht ist, auch bei NAS-/UNC-Zielen; die neueste historische Kopie wird nie automatisch gelöscht.\r\nDer Standardwert ist 1. Der Spiegelmodus bleibt eine einzelne synchronisierte Kopie und wendet keine historische Aufbewahrung an. Die dateibasierte Verschlüsselung erstellt keine Backup_*-Sätze und wendet dieses Kriterium nicht an.",
                  "天数：值为 1 时，会删除早于一天的 Backup_* 备份集。\r\n备份数量：值为 3 时，每次运行都会创建一个新副本，只有在完成后才会保留最新的 3 个。\r\n剩余空间：删除较旧的备份集，直到达到所需的可用空间，即使在 NAS/UNC 目标上也是如此；最新的历史副本永远不会被自动删除。\r\n默认值为 1。镜像模式仍是单一同步副本，不应用历史保留。按文件加密不会创建 Backup_* 备份集，也不适用此标准。",
                  "일수: 값이 1이면 하루보다 오래된 Backup_* 세트가 삭제됩니다.\r\n백업 수: 값이 3이면 실행할 때마다 새 사본을 만들고, 완료 후에만 최신 3개를 유지합니다.\r\n여유 공간: NAS/UNC 대상에서도 필요한 여유 공간에 도달할 때까지 오래된 세트를 삭제합니다. 가장 최근의 기록 사본은 자동으로 삭제되지 않습니다.\r\n기본값은 1입니다. 미러 모드는 단일 동기화 사본을 유지하며 기록 보존을 적용하지 않습니다. 파일별 암호화는 Backup_* 세트를 만들지 않으며 이 기준을 적용하지 않습니다.");
            // Heading for the permanent-deletion notice that follows.
            add(t, "Attenzione", "Warning", "Attention", "Achtung", "注意", "주의");
            // Warns that deletion cannot be undone and that the check runs after each completed
            // backup. Every language keeps both points, so the notice means the same whichever
            // language is active.
            add(t, "La cancellazione è definitiva. Prima di attivarla verifica che la destinazione contenga esclusivamente i backup che vuoi gestire automaticamente. Il controllo viene eseguito al termine di ogni backup completato.",
                  "Deletion is permanent. Before enabling it, make sure the destination contains only the backups you want to manage automatically. The check runs at the end of every completed backup.",
                  "La suppression est définitive. Avant de l'activer, vérifiez que la destination contient exclusivement les sauvegardes que vous voulez gérer automatiquement. Le contrôle est effectué à la fin de chaque sauvegarde terminée.",
                  "Das Löschen ist endgültig. Stellen Sie vor der Aktivierung sicher, dass das Ziel ausschließlich die Sicherungen enthält, die automatisch verwaltet werden sollen. Die Prüfung erfolgt am Ende jeder abgeschlossenen Sicherung.",
                  "删除是永久性的。启用之前，请确保目标位置只包含您想要自动管理的备份。检查会在每次备份完成后执行。",
                  "삭제는 영구적입니다. 활성화하기 전에 대상에 자동으로 관리하려는 백업만 있는지 확인하세요. 확인은 완료된 각 백업이 끝날 때 실행됩니다.");
            // Caption of the retention tab itself. Its other texts are registered above it in this
            // method.
            add(t, "Conservazione", "Retention", "Conservation", "Aufbewahrung", "保留", "보존");
        }

        // ----- Preferenze -----
        private static void PopulatePreferencesTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // The preferences group registers only its tab caption in this method.
            add(t, "Preferenze", "Preferences", "Préférences", "Einstellungen", "偏好设置", "환경설정");
        }

        private static void PopulateActivationTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
        }

        // ----- Aiuto -----
        private static void PopulateHelpTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // Tab caption, followed by the texts of the manual section and the language selector.
            add(t, "Aiuto", "Help", "Aide", "Hilfe", "帮助", "도움말");
            // WelleVik stays unchanged in all six texts and only the word around it is translated.
            // German, Chinese and Korean put it before the word for "manual", while Italian and
            // French put it after.
            add(t, "Manuale WelleVik", "WelleVik manual", "Manuel WelleVik", "WelleVik Handbuch", "WelleVik 手册", "WelleVik 매뉴얼");
            // One paragraph with no \r\n in any language, unlike the retention explanation. It
            // describes a single PDF that holds every language, navigated through the reader's
            // bookmarks.
            add(t, "Il manuale PDF contiene la descrizione completa delle funzioni, procedure operative, ripristino, cloud, conservazione, pianificazione, crittografia e note sulle versioni recenti, in un unico file con tutte le lingue disponibili. Usa il pannello segnalibri del lettore PDF per passare direttamente a una lingua o a una sezione.",
                  "The PDF manual contains a complete description of the features, operating procedures, restore, cloud, retention, scheduling, encryption and notes on recent versions, in a single file with every available language. Use your PDF reader's bookmarks panel to jump directly to a language or a section.",
                  "Le manuel PDF contient la description complète des fonctions, procédures d'utilisation, restauration, cloud, conservation, planification, chiffrement et notes sur les versions récentes, dans un seul fichier réunissant toutes les langues disponibles. Utilisez le panneau des signets de votre lecteur PDF pour aller directement à une langue ou à une section.",
                  "Das PDF-Handbuch enthält eine vollständige Beschreibung der Funktionen, Betriebsabläufe, Wiederherstellung, Cloud, Aufbewahrung, Planung, Verschlüsselung und Hinweise zu aktuellen Versionen, in einer einzigen Datei mit allen verfügbaren Sprachen. Verwenden Sie das Lesezeichen-Fenster Ihres PDF-Readers, um direkt zu einer Sprache oder einem Abschnitt zu springen.",
                  "PDF 手册包含功能、操作流程、还原、云存储、保留、计划、加密以及近期版本说明的完整介绍，所有可用语言都汇总在同一个文件中。请使用 PDF 阅读器的书签面板直接跳转到某种语言或某个章节。",
                  "PDF 매뉴얼에는 기능, 운영 절차, 복원, 클라우드, 보존, 예약, 암호화 및 최신 버전에 대한 참고 사항이 모두 설명되어 있으며, 사용 가능한 모든 언어가 하나의 파일에 담겨 있습니다. PDF 리더의 책갈피 패널을 사용하여 원하는 언어나 섹션으로 바로 이동하세요.");
            // Button caption in capitals, like the other action buttons in this file.
            add(t, "APRI MANUALE PDF", "OPEN PDF MANUAL", "OUVRIR LE MANUEL PDF", "PDF-HANDBUCH ÖFFNEN", "打开 PDF 手册", "PDF 매뉴얼 열기");
            // ZalnoNia is kept as it stands in every language. Only the word for contacts is
            // translated, and German joins the two with a hyphen.
            add(t, "Riferimenti ZalnoNia", "ZalnoNia contacts", "Coordonnées ZalnoNia", "ZalnoNia-Kontakte", "ZalnoNia 联系方式", "ZalnoNia 연락처");
            add(t, "Seguici e contattaci", "Follow and contact us", "Suivez-nous et contactez-nous", "Folgen Sie uns und kontaktieren Sie uns", "关注并联系我们", "팔로우 및 문의하기");
            // Message shown when the manual is missing. The folder name Docs is left untranslated
            // in all six texts.
            add(t, "Manuale PDF non trovato. Reinstallare WelleVik oppure verificare la cartella Docs.",
                  "PDF manual not found. Reinstall WelleVik or check the Docs folder.",
                  "Manuel PDF introuvable. Réinstallez WelleVik ou vérifiez le dossier Docs.",
                  "PDF-Handbuch nicht gefunden. Installieren Sie WelleVik neu oder überprüfen Sie den Ordner Docs.",
                  "未找到 PDF 手册。请重新安装 WelleVik 或检查 Docs 文件夹。",
                  "PDF 매뉴얼을 찾을 수 없습니다. ZalnoNia Backup을 다시 설치하거나 Docs 폴더를 확인하세요.");
            // Every language ends this text with \r\n, so the lines after it start on a new line.
            // The configuration-load error below works the same way.
            add(t, "Impossibile aprire il manuale PDF.\r\n", "Unable to open the PDF manual.\r\n", "Impossible d'ouvrir le manuel PDF.\r\n", "Das PDF-Handbuch kann nicht geöffnet werden.\r\n", "无法打开 PDF 手册。\r\n", "PDF 매뉴얼을 열 수 없습니다.\r\n");
            add(t, "Lingua del programma", "Program language", "Langue du programme", "Programmsprache", "程序语言", "프로그램 언어");
            // Notes that a language change applies only after a restart. The next entry asks the
            // same thing as a question, so it can be answered yes or no.
            add(t, "La modifica avrà effetto dopo aver riavviato il programma.", "The change will take effect after restarting the program.", "La modification prendra effet après le redémarrage du programme.", "Die Änderung wird nach einem Neustart des Programms wirksam.", "更改将在重新启动程序后生效。", "변경 사항은 프로그램을 다시 시작한 후에 적용됩니다.");
            add(t, "La lingua è stata cambiata. Vuoi riavviare subito il programma per applicarla?", "The language has been changed. Do you want to restart the program now to apply it?", "La langue a été modifiée. Voulez-vous redémarrer le programme maintenant pour l'appliquer ?", "Die Sprache wurde geändert. Möchten Sie das Programm jetzt neu starten, um sie anzuwenden?", "语言已更改。是否要立即重新启动程序以应用新语言？", "언어가 변경되었습니다. 지금 프로그램을 다시 시작하여 적용하시겠습니까?");
            // "Lingua" and "Lingua:" are separate entries because the colon form differs by
            // language: French adds a space before it and Chinese uses the full-width "：". A colon
            // appended in code would therefore be wrong for some languages.
            add(t, "Lingua", "Language", "Langue", "Sprache", "语言", "언어");
            add(t, "Lingua:", "Language:", "Langue :", "Sprache:", "语言：", "언어:");
        }

        // ----- Tray / Varie -----
        private static void PopulateTrayAndMisc(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // Tray menu items: open the window, show backup activity, start a backup now, and quit
            // the program.
            add(t, "Apri WelleVik", "Open WelleVik", "Ouvrir WelleVik", "WelleVik öffnen", "打开 WelleVik", "WelleVik 열기");
            add(t, "Mostra attività backup", "Show backup activity", "Afficher l'activité de sauvegarde", "Sicherungsaktivität anzeigen", "显示备份活动", "백업 활동 표시");
            add(t, "Avvia backup ora", "Start backup now", "Démarrer la sauvegarde maintenant", "Sicherung jetzt starten", "立即开始备份", "지금 백업 시작");
            add(t, "Esci completamente", "Exit completely", "Quitter complètement", "Vollständig beenden", "完全退出", "완전히 종료");
            // Each tray status text includes "WelleVik - " inside the translated string, so the
            // whole line is one entry rather than a product-name prefix joined at run time.
            add(t, "WelleVik - pianificazione non attiva", "WelleVik - schedule not active", "WelleVik - planification non active", "WelleVik - Planung nicht aktiv", "WelleVik - 计划未启用", "WelleVik - 예약이 활성화되지 않음");
            add(t, "WelleVik - backup in corso", "WelleVik - backup in progress", "WelleVik - sauvegarde en cours", "WelleVik - Sicherung läuft", "WelleVik - 备份进行中", "WelleVik - 백업 진행 중");
            add(t, "Pianificazione attiva", "Schedule active", "Planification active", "Planung aktiv", "计划已启用", "예약 활성화됨");
        }

        /// <summary>
        /// Texts for dialogs not tied to a single tab, grouped by the Italian section comments:
        /// shared buttons, saving configurations, backup profiles and loading configurations.
        /// </summary>
        private static void PopulateDialogs(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // Comuni
            add(t, "ANNULLA", "CANCEL", "ANNULER", "ABBRECHEN", "取消", "취소");

            // Salva configurazione
            add(t, "Salva configurazione", "Save configuration", "Enregistrer la configuration", "Konfiguration speichern", "保存配置", "구성 저장");
            // Long prompt for the save dialog. The next entry is a shorter sentence on its own,
            // with a separate key and its own texts.
            add(t, "Assegna un nome alla configurazione. Puoi anche scegliere un nome gia esistente per aggiornarlo.", "Give the configuration a name. You can also choose an existing name to update it.", "Attribuez un nom à la configuration. Vous pouvez aussi choisir un nom déjà existant pour le mettre à jour.", "Geben Sie der Konfiguration einen Namen. Sie können auch einen bereits vorhandenen Namen wählen, um ihn zu aktualisieren.", "为配置指定一个名称。您也可以选择一个已存在的名称来更新它。", "구성에 이름을 지정하세요. 기존 이름을 선택하여 업데이트할 수도 있습니다.");
            add(t, "Assegnare un nome alla configurazione.", "Give the configuration a name.", "Attribuez un nom à la configuration.", "Geben Sie der Konfiguration einen Namen.", "请为配置指定一个名称。", "구성에 이름을 지정하세요.");
            // Plain plural caption, kept apart from "Configurazioni salvate" further down, which
            // has its own entry.
            add(t, "Configurazioni", "Configurations", "Configurations", "Konfigurationen", "配置", "구성");
            // This entry and the next are the two halves of one sentence, split where a
            // configuration name goes. This half ends with an opening quote and the next starts
            // with the closing quote. In Korean the second half starts with '가 and no space,
            // because the particle attaches directly to the name.
            add(t, "La configurazione '", "The configuration '", "La configuration '", "Die Konfiguration '", "配置 '", "구성 '");
            add(t, "' esiste gia. Vuoi sovrascriverla?", "' already exists. Do you want to overwrite it?", "' existe déjà. Voulez-vous l'écraser ?", "' existiert bereits. Möchten Sie sie überschreiben?", "' 已存在。是否要覆盖？", "'가 이미 존재합니다. 덮어쓰시겠습니까?");

            // Profili backup
            add(t, "Nuovo profilo backup", "New backup profile", "Nouveau profil de sauvegarde", "Neues Sicherungsprofil", "新建备份配置文件", "새 백업 프로필");
            // Field label ending in a colon in each language's own style: French " :", Chinese
            // full-width "：".
            add(t, "Nome del nuovo profilo:", "Name of the new profile:", "Nom du nouveau profil :", "Name des neuen Profils:", "新配置文件名称：", "새 프로필 이름:");
            // Duplicate-name message for profiles, worded separately from the configuration
            // overwrite question above.
            add(t, "Esiste gia un profilo con questo nome.", "A profile with this name already exists.", "Un profil avec ce nom existe déjà.", "Ein Profil mit diesem Namen existiert bereits.", "已存在同名的配置文件。", "이 이름의 프로필이 이미 있습니다.");
            // Dialog caption for profile messages such as the one on the next line.
            add(t, "Profili backup", "Backup profiles", "Profils de sauvegarde", "Sicherungsprofile", "备份配置文件", "백업 프로필");
            // Names the save button by its uppercase caption in each language. The message on the
            // next line uses the same caption, so both point to the same button.
            add(t, "Profilo creato. Imposta sorgenti, destinazione e pianificazione, poi premi SALVA CONFIGURAZIONE.", "Profile created. Set sources, destination and schedule, then press SAVE CONFIGURATION.", "Profil créé. Définissez les sources, la destination et la planification, puis appuyez sur ENREGISTRER LA CONFIGURATION.", "Profil erstellt. Legen Sie Quellen, Ziel und Zeitplan fest und klicken Sie dann auf KONFIGURATION SPEICHERN.", "配置文件已创建。请设置源、目标和计划，然后点击“保存配置”。", "프로필이 생성되었습니다. 소스, 대상, 일정을 설정한 후 구성 저장을 누르세요.");

            // Carica configurazione
            add(t, "Non ci sono configurazioni salvate. Usa SALVA CONFIGURAZIONE per crearne una.", "There are no saved configurations. Use SAVE CONFIGURATION to create one.", "Il n'y a aucune configuration enregistrée. Utilisez ENREGISTRER LA CONFIGURATION pour en créer une.", "Es gibt keine gespeicherten Konfigurationen. Verwenden Sie KONFIGURATION SPEICHERN, um eine zu erstellen.", "没有已保存的配置。请使用“保存配置”创建一个。", "저장된 구성이 없습니다. 구성 저장을 사용하여 하나를 만드세요.");
            // Caption of the load dialog, a separate entry from the plain plural "Configurazioni".
            add(t, "Configurazioni salvate", "Saved configurations", "Configurations enregistrées", "Gespeicherte Konfigurationen", "已保存的配置", "저장된 구성");
            // Ends with ": " in every language except Chinese, which ends with a full-width "："
            // and no space. A configuration name can follow either way.
            add(t, "Seleziona la configurazione da richiamare. Quella attualmente in uso e: ", "Select the configuration to load. The one currently in use is: ", "Sélectionnez la configuration à rappeler. Celle actuellement utilisée est : ", "Wählen Sie die zu ladende Konfiguration. Die aktuell verwendete ist: ", "选择要调用的配置。当前正在使用的是：", "불러올 구성을 선택하세요. 현재 사용 중인 구성: ");
            // A colon-ended lead text like the one above, used for the name of the loaded
            // configuration.
            add(t, "Configurazione caricata: ", "Configuration loaded: ", "Configuration chargée : ", "Konfiguration geladen: ", "已加载配置：", "구성 로드됨: ");
            // Ends with two line breaks in every language, which leaves a blank line between this
            // lead text and whatever follows it.
            add(t, "Impossibile caricare la configurazione.\r\n\r\n", "Unable to load the configuration.\r\n\r\n", "Impossible de charger la configuration.\r\n\r\n", "Die Konfiguration kann nicht geladen werden.\r\n\r\n", "无法加载配置。\r\n\r\n", "구성을 불러올 수 없습니다.\r\n\r\n");
        }

        // ----- Cloud -----
        private static void PopulateCloudTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // First of the cloud texts. Provider and tool names in this group are kept
            // untranslated.
            add(t, "Collega account cloud", "Connect cloud account", "Connecter un compte cloud", "Cloud-Konto verbinden", "连接云账户", "클라우드 계정 연결");
            // Points to the Backup tab buttons by their uppercase captions in each language
            // (AGGIUNGI CLOUD, SELEZIONA CLOUD in Italian).
            add(t, "Per scegliere un cloud come sorgente o destinazione usa i pulsanti AGGIUNGI CLOUD e SELEZIONA CLOUD nella scheda Backup.",
                   "To choose a cloud as source or destination, use the ADD CLOUD and SELECT CLOUD buttons in the Backup tab.",
                   "Pour choisir un cloud comme source ou destination, utilisez les boutons AJOUTER CLOUD et SÉLECTIONNER CLOUD dans l'onglet Sauvegarde.",
                   "Um einen Cloud-Dienst als Quelle oder Ziel zu wählen, verwenden Sie die Schaltflächen CLOUD HINZUFÜGEN und CLOUD AUSWÄHLEN im Tab Sicherung.",
                   "要选择云存储作为源或目标，请使用“备份”选项卡中的“添加云存储”和“选择云存储”按钮。",
                   "클라우드를 소스나 대상으로 선택하려면 백업 탭의 클라우드 추가 및 클라우드 선택 버튼을 사용하세요.");
            // Progress text ending with "..." in every language, shown while the cloud status is
            // being checked.
            add(t, "Verifica dello stato cloud in corso...", "Checking cloud status...", "Vérification de l'état du cloud en cours...", "Cloud-Status wird überprüft...", "正在检查云存储状态...", "클라우드 상태 확인 중...");
            // Heading in capitals. The service names stay in English, and only the conjunction and
            // "CLOUD" punctuation change per language.
            add(t, "CLOUD: GOOGLE DRIVE, DROPBOX, ONEDRIVE E SYNOLOGY DRIVE", "CLOUD: GOOGLE DRIVE, DROPBOX, ONEDRIVE AND SYNOLOGY DRIVE", "CLOUD : GOOGLE DRIVE, DROPBOX, ONEDRIVE ET SYNOLOGY DRIVE", "CLOUD: GOOGLE DRIVE, DROPBOX, ONEDRIVE UND SYNOLOGY DRIVE", "云存储：GOOGLE DRIVE、DROPBOX、ONEDRIVE 和 SYNOLOGY DRIVE", "클라우드: GOOGLE DRIVE, DROPBOX, ONEDRIVE 및 SYNOLOGY DRIVE");
            // Lists how each provider connects: rclone OAuth for Google Drive, Dropbox and
            // OneDrive, and WebDAV on the local network or HTTPS through DDNS/domain for Synology
            // Drive.
            add(t, "Google Drive, Dropbox e OneDrive usano rclone OAuth. Synology Drive usa WebDAV in rete locale oppure HTTPS via DDNS/dominio per accesso remoto.",
                   "Google Drive, Dropbox and OneDrive use rclone OAuth. Synology Drive uses WebDAV on the local network or HTTPS via DDNS/domain for remote access.",
                   "Google Drive, Dropbox et OneDrive utilisent rclone OAuth. Synology Drive utilise WebDAV sur le réseau local ou HTTPS via DDNS/domaine pour l'accès à distance.",
                   "Google Drive, Dropbox und OneDrive verwenden rclone OAuth. Synology Drive verwendet WebDAV im lokalen Netzwerk oder HTTPS über DDNS/Domain für den Fernzugriff.",
                   "Google Drive、Dropbox 和 OneDrive 使用 rclone OAuth。Synology Drive 在本地网络中使用 WebDAV，或通过 DDNS/域名使用 HTTPS 进行远程访问。",
                   "Google Drive, Dropbox, OneDrive는 rclone OAuth를 사용합니다. Synology Drive는 로컬 네트워크에서 WebDAV를, 원격 접속 시 DDNS/도메인을 통한 HTTPS를 사용합니다.");
            // The ● bullet is part of every translated text, so the symbol comes with the entry
            // rather than being added separately.
            add(t, "● Account non collegato", "● Account not connected", "● Compte non connecté", "● Konto nicht verbunden", "● 账户未连接", "● 계정이 연결되지 않음");
            add(t, "COLLEGA ACCOUNT", "CONNECT ACCOUNT", "CONNECTER LE COMPTE", "KONTO VERBINDEN", "连接账户", "계정 연결");
            // Button caption in capitals, counterpart of COLLEGA ACCOUNT above.
            add(t, "SCOLLEGA", "DISCONNECT", "DÉCONNECTER", "TRENNEN", "断开连接", "연결 해제");
            // Install and update share one caption, separated by " / " in the European languages
            // and by a full-width slash in Chinese and Korean.
            add(t, "INSTALLA / AGGIORNA RCLONE", "INSTALL / UPDATE RCLONE", "INSTALLER / METTRE À JOUR RCLONE", "RCLONE INSTALLIEREN / AKTUALISIEREN", "安装/更新 RCLONE", "RCLONE 설치/업데이트");
            // Differs from "Seleziona rclone.exe" below only in letter case, and the two are
            // registered by separate calls with separate texts.
            add(t, "SELEZIONA RCLONE.EXE", "SELECT RCLONE.EXE", "SÉLECTIONNER RCLONE.EXE", "RCLONE.EXE AUSWÄHLEN", "选择 RCLONE.EXE", "RCLONE.EXE 선택");
            add(t, "AGGIORNA STATO", "REFRESH STATUS", "ACTUALISER L'ÉTAT", "STATUS AKTUALISIEREN", "刷新状态", "상태 새로고침");
            // Explains the two places rclone can come from: the program's data folder or a file
            // the user chooses.
            add(t, "rclone viene salvato nella cartella dati del programma oppure può essere selezionato manualmente.",
                  "rclone is saved in the program's data folder or can be selected manually.",
                  "rclone est enregistré dans le dossier de données du programme ou peut être sélectionné manuellement.",
                  "rclone wird im Datenordner des Programms gespeichert oder kann manuell ausgewählt werden.",
                  "rclone 会保存在程序的数据文件夹中，也可以手动选择。",
                  "rclone은 프로그램 데이터 폴더에 저장되거나 수동으로 선택할 수 있습니다.");
            // Progress text for the rclone installation, paired with the success message that
            // follows.
            add(t, "Installazione di rclone in corso...", "Installing rclone...", "Installation de rclone en cours...", "rclone wird installiert...", "正在安装 rclone...", "rclone 설치 중...");
            add(t, "rclone è stato installato o aggiornato correttamente.", "rclone was installed or updated successfully.", "rclone a été installé ou mis à jour avec succès.", "rclone wurde erfolgreich installiert oder aktualisiert.", "rclone 已成功安装或更新。", "rclone이 성공적으로 설치 또는 업데이트되었습니다.");
            // Short caption for the rclone installation messages above.
            add(t, "Installazione rclone", "rclone installation", "Installation de rclone", "rclone-Installation", "rclone 安装", "rclone 설치");
            add(t, "Seleziona rclone.exe", "Select rclone.exe", "Sélectionner rclone.exe", "rclone.exe auswählen", "选择 rclone.exe", "rclone.exe 선택");
            // Keeps the pipe-separated description/pattern pairs of a Windows Forms file dialog
            // filter in every language. Only the word "Programmi" is translated; the patterns
            // rclone.exe and *.exe must stay exactly as they are, or the dialog would show other
            // files.
            add(t, "rclone.exe|rclone.exe|Programmi (*.exe)|*.exe", "rclone.exe|rclone.exe|Programs (*.exe)|*.exe", "rclone.exe|rclone.exe|Programmes (*.exe)|*.exe", "rclone.exe|rclone.exe|Programme (*.exe)|*.exe", "rclone.exe|rclone.exe|程序 (*.exe)|*.exe", "rclone.exe|rclone.exe|프로그램(*.exe)|*.exe");
            // Message used when no rclone.exe is available, asking the user to install or select
            // it first.
            add(t, "Installa o seleziona prima rclone.exe.", "First install or select rclone.exe.", "Installez ou sélectionnez d'abord rclone.exe.", "Installieren oder wählen Sie zuerst rclone.exe.", "请先安装或选择 rclone.exe。", "먼저 rclone.exe를 설치하거나 선택하세요.");
            // Ends with a space so a name can follow directly, except in Korean, which uses "구성 중:
            // " because of its word order.
            add(t, "Configurazione di ", "Configuring ", "Configuration de ", "Konfiguration von ", "正在配置 ", "구성 중: ");
        }
    }
}
