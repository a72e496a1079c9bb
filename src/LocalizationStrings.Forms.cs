/*
 * Registers the UI text for four windows: the source editor, the backup activity register, the
 * live backup progress window and the archive explorer. Each PopulateX method receives the same
 * dictionary and an add delegate, and calls add once per phrase. In each call the Italian text
 * comes first and is followed by its English, French, German, Simplified Chinese and Korean
 * versions, always in that order. What add stores under which key is decided by the delegate's
 * implementation. These methods only supply data. When each one runs relative to the others is up
 * to the caller.
 */
using System;

namespace WelleVik
{
    internal static partial class LocalizationStrings
    {
        /// <summary>
        /// Supplies the text for the window that adds, edits and tests a backup source, plus a few
        /// source-list messages. Every call passes t through unchanged and keeps the six-language
        /// argument order described above. A new phrase needs all six strings, or the call will not
        /// match the others.
        /// </summary>
        private static void PopulateSourceEditorForm(
            System.Collections.Generic.Dictionary<string, string[]> t,
            Localization.AddDelegate add)
        {
            // Adding and editing share one window, so the title is registered twice, once for each
            // mode.
            add(t, "Aggiungi sorgente", "Add source", "Ajouter une source", "Quelle hinzufügen", "添加源", "소스 추가");
            add(t, "Modifica sorgente", "Edit source", "Modifier la source", "Quelle bearbeiten", "编辑源", "소스 수정");
            add(t, "Percorso sorgente", "Source path", "Chemin source", "Quellpfad", "源路径", "소스 경로");
            add(t, "SFOGLIA...", "BROWSE...", "PARCOURIR...", "DURCHSUCHEN...", "浏览...", "찾아보기...");
            add(t, "Nome utente", "Username", "Nom d'utilisateur", "Benutzername", "用户名", "사용자 이름");
            add(t, "Password", "Password", "Mot de passe", "Passwort", "密码", "비밀번호");
            add(t, "TEST ACCESSO", "TEST ACCESS", "TESTER L'ACCÈS", "ZUGRIFF TESTEN", "测试访问", "액세스 테스트");
            // This hint says credentials are only for network shares and should stay empty for
            // local folders. Changing the wording here changes only the text shown in the window.
            add(t, "Per cartelle locali lascia vuoti utente e password. Per una sorgente di rete inserisci le credenziali specifiche di quella condivisione.", "For local folders, leave username and password empty. For a network source, enter the specific credentials for that share.", "Pour les dossiers locaux, laissez le nom d'utilisateur et le mot de passe vides. Pour une source réseau, saisissez les identifiants spécifiques de ce partage.", "Bei lokalen Ordnern Benutzername und Passwort leer lassen. Bei einer Netzwerkquelle die spezifischen Anmeldedaten dieser Freigabe eingeben.", "对于本地文件夹，请将用户名和密码留空。对于网络源，请输入该共享的特定凭据。", "로컬 폴더의 경우 사용자 이름과 비밀번호를 비워 두세요. 네트워크 소스의 경우 해당 공유의 특정 자격 증명을 입력하세요.");
            add(t, "ANNULLA", "CANCEL", "ANNULER", "ABBRECHEN", "取消", "취소");
            add(t, "CONFERMA", "CONFIRM", "CONFIRMER", "BESTÄTIGEN", "确认", "확인");
            add(t, "Seleziona una cartella locale, un disco o una condivisione di rete", "Select a local folder, a disk or a network share", "Sélectionnez un dossier local, un disque ou un partage réseau", "Wählen Sie einen lokalen Ordner, ein Laufwerk oder eine Netzwerkfreigabe", "选择本地文件夹、磁盘或网络共享", "로컬 폴더, 디스크 또는 네트워크 공유 선택");
            add(t, "Inserire il percorso sorgente.", "Enter the source path.", "Saisissez le chemin source.", "Geben Sie den Quellpfad ein.", "请输入源路径。", "소스 경로를 입력하세요.");
            // Each translation names the cloud button in that language's own wording. If that
            // button's caption is retranslated, this sentence and the one further down about
            // changing a cloud source should change with it, so the two stay consistent.
            add(t, "Le sorgenti cloud si aggiungono con AGGIUNGI CLOUD.", "Cloud sources are added using ADD CLOUD.", "Les sources cloud s'ajoutent avec AJOUTER CLOUD.", "Cloud-Quellen werden über CLOUD HINZUFÜGEN hinzugefügt.", "云存储源需要使用“添加云存储”添加。", "클라우드 소스는 클라우드 추가로 추가합니다.");
            add(t, "Percorso non accessibile.", "Path not accessible.", "Chemin inaccessible.", "Pfad nicht zugänglich.", "路径不可访问。", "경로에 접근할 수 없습니다.");
            // The button quoted in each translation matches the CONFIRM caption registered a few
            // lines above, word for word in every language. Keep the two in step if either is
            // edited.
            add(t, "Accesso riuscito. Lo stato verrà salvato premendo CONFERMA.", "Access successful. The status will be saved when you press CONFIRM.", "Accès réussi. L'état sera enregistré en appuyant sur CONFIRMER.", "Zugriff erfolgreich. Der Status wird beim Klicken auf BESTÄTIGEN gespeichert.", "访问成功。按“确认”后将保存该状态。", "액세스 성공. 확인을 누르면 상태가 저장됩니다.");
            add(t, "Test sorgente", "Source test", "Test de la source", "Quellentest", "源测试", "소스 테스트");
            // These three short labels look like the kinds of source: cloud, network and local.
            // They are separate keys, so each can be translated on its own.
            add(t, "Cloud", "Cloud", "Cloud", "Cloud", "云存储", "클라우드");
            add(t, "Rete", "Network", "Réseau", "Netzwerk", "网络", "네트워크");
            add(t, "Locale", "Local", "Local", "Lokal", "本地", "로컬");
            add(t, "Seleziona una sola sorgente da modificare.", "Select only one source to edit.", "Sélectionnez une seule source à modifier.", "Wählen Sie nur eine Quelle zum Bearbeiten aus.", "请仅选择一个要编辑的源。", "수정할 소스를 하나만 선택하세요.");
            add(t, "Sorgenti", "Sources", "Sources", "Quellen", "源", "소스");
            add(t, "Per cambiare una sorgente cloud, rimuovila e aggiungila nuovamente con AGGIUNGI CLOUD.", "To change a cloud source, remove it and add it again using ADD CLOUD.", "Pour modifier une source cloud, supprimez-la et rajoutez-la avec AJOUTER CLOUD.", "Um eine Cloud-Quelle zu ändern, entfernen Sie sie und fügen Sie sie erneut über CLOUD HINZUFÜGEN hinzu.", "要更改云存储源，请先移除它，然后使用“添加云存储”重新添加。", "클라우드 소스를 변경하려면 제거한 후 클라우드 추가로 다시 추가하세요.");
            add(t, "Seleziona uno o più file sorgente", "Select one or more source files", "Sélectionnez un ou plusieurs fichiers source", "Wählen Sie eine oder mehrere Quelldateien aus", "选择一个或多个源文件", "하나 이상의 소스 파일 선택");
            add(t, "Seleziona una cartella locale, un disco USB o una condivisione di rete", "Select a local folder, a USB drive or a network share", "Sélectionnez un dossier local, une clé USB ou un partage réseau", "Wählen Sie einen lokalen Ordner, ein USB-Laufwerk oder eine Netzwerkfreigabe", "选择本地文件夹、USB 磁盘或网络共享", "로컬 폴더, USB 드라이브 또는 네트워크 공유 선택");
            add(t, "Nessuna sorgente configurata.", "No source configured.", "Aucune source configurée.", "Keine Quelle konfiguriert.", "未配置任何源。", "구성된 소스가 없습니다.");
            // The tool name rclone is left untranslated in every language. Only the surrounding
            // words change.
            add(t, "rclone non installato", "rclone not installed", "rclone non installé", "rclone nicht installiert", "未安装 rclone", "rclone이 설치되지 않음");
            add(t, "accesso riuscito", "access successful", "accès réussi", "Zugriff erfolgreich", "访问成功", "액세스 성공");
            // This key is the plural form of the earlier source-test title. It gets the same
            // English text, "Source test", but different French and Chinese wording, so the two
            // keys cannot be merged without changing what French and Chinese users see.
            add(t, "Test sorgenti", "Source test", "Test des sources", "Quellentest", "源测试", "소스 테스트");
        }

        /// <summary>
        /// Supplies the text for the register window that lists recent backup runs, with columns,
        /// buttons and outcome words. The same t and add are used as in the other methods.
        /// </summary>
        private static void PopulateActivityRegisterForm(
            System.Collections.Generic.Dictionary<string, string[]> t,
            Localization.AddDelegate add)
        {
            // The mixed-case title and the upper-case heading below it are passed as two separate
            // keys. A lookup needs the exact casing that was registered.
            add(t, "Registro attività backup", "Backup activity register", "Registre d'activité de sauvegarde", "Sicherungsaktivitätsprotokoll", "备份活动记录", "백업 활동 레지스터");
            add(t, "REGISTRO ATTIVITÀ BACKUP", "BACKUP ACTIVITY REGISTER", "REGISTRE D'ACTIVITÉ DE SAUVEGARDE", "SICHERUNGSAKTIVITÄTSPROTOKOLL", "备份活动记录", "백업 활동 레지스터");
            // The colour legend (green, orange, red) is plain text. Nothing in this call links
            // those colours to the rows shown in the window.
            add(t, "Riepilogo semplice degli ultimi backup. Verde = riuscito, arancione = completato con segnalazioni o annullato, rosso = errore.", "Simple summary of recent backups. Green = successful, orange = completed with warnings or cancelled, red = error.", "Résumé simple des dernières sauvegardes. Vert = réussie, orange = terminée avec des avertissements ou annulée, rouge = erreur.", "Einfache Übersicht der letzten Sicherungen. Grün = erfolgreich, Orange = mit Meldungen abgeschlossen oder abgebrochen, Rot = Fehler.", "近期备份的简要摘要。绿色 = 成功，橙色 = 完成但有提示或已取消，红色 = 错误。", "최근 백업의 간단한 요약입니다. 녹색 = 성공, 주황색 = 경고와 함께 완료되었거나 취소됨, 빨간색 = 오류.");
            add(t, "Data / ora", "Date / time", "Date / heure", "Datum / Uhrzeit", "日期/时间", "날짜/시간");
            add(t, "Profilo", "Profile", "Profil", "Profil", "配置文件", "프로필");
            add(t, "Destinazione", "Destination", "Destination", "Ziel", "目标", "대상");
            add(t, "Esito", "Result", "Résultat", "Ergebnis", "结果", "결과");
            add(t, "Durata", "Duration", "Durée", "Dauer", "时长", "기간");
            add(t, "Nota", "Note", "Note", "Hinweis", "备注", "메모");
            add(t, "AGGIORNA", "REFRESH", "ACTUALISER", "AKTUALISIEREN", "刷新", "새로고침");
            add(t, "APRI LOG TECNICO", "OPEN TECHNICAL LOG", "OUVRIR LE JOURNAL TECHNIQUE", "TECHNISCHES PROTOKOLL ÖFFNEN", "打开技术日志", "기술 로그 열기");
            add(t, "CARTELLA LOG", "LOG FOLDER", "DOSSIER DES JOURNAUX", "PROTOKOLLORDNER", "日志文件夹", "로그 폴더");
            // This close label is also registered, with identical translations, by the progress
            // and explorer methods. Whichever call is stored, the resulting text is the same.
            add(t, "CHIUDI", "CLOSE", "FERMER", "SCHLIESSEN", "关闭", "닫기");
            add(t, "Il log tecnico di questa esecuzione non è disponibile.", "The technical log for this run is not available.", "Le journal technique de cette exécution n'est pas disponible.", "Das technische Protokoll für diesen Lauf ist nicht verfügbar.", "此次运行的技术日志不可用。", "이 실행의 기술 로그를 사용할 수 없습니다.");
            add(t, "Registro", "Register", "Registre", "Protokoll", "记录", "레지스터");
            // A unit suffix with a leading space, meant to be appended after a number. For
            // example, "12" followed by this gives "12 s" in English and "12 초" in Korean.
            add(t, " s", " s", " s", " s", " 秒", " 초");
            // The key is "OK", but the Chinese and Korean versions are the words for "success".
            // This is an outcome label, not a dialog-button caption.
            add(t, "OK", "OK", "OK", "OK", "成功", "성공");
            add(t, "ERRORE", "ERROR", "ERREUR", "FEHLER", "错误", "오류");
            add(t, "ANNULLATO", "CANCELLED", "ANNULÉ", "ABGEBROCHEN", "已取消", "취소됨");
        }

        /// <summary>
        /// Supplies the text for the progress window shown while a backup runs: a status line, the
        /// current item, a progress line, and the end-of-run headlines for error, interruption and
        /// success.
        /// </summary>
        private static void PopulateBackupActivityForm(
            System.Collections.Generic.Dictionary<string, string[]> t,
            Localization.AddDelegate add)
        {
            // The title ends in " - v". Whatever the caller appends comes directly after the v.
            add(t, "Attività backup - v", "Backup activity - v", "Activité de sauvegarde - v", "Sicherungsaktivität - v", "备份活动 - v", "백업 활동 - v");
            add(t, "BACKUP IN CORSO...", "BACKUP IN PROGRESS...", "SAUVEGARDE EN COURS...", "SICHERUNG LÄUFT...", "备份进行中...", "백업 진행 중...");
            add(t, "Stato: avvio del backup", "Status: starting backup", "État : démarrage de la sauvegarde", "Status: Sicherung wird gestartet", "状态：正在启动备份", "상태: 백업 시작 중");
            // This key has no trailing space, while the variant a few lines below ends in a space.
            // They are two distinct keys, and a lookup must use the exact form that was
            // registered.
            add(t, "Elemento in elaborazione:", "Processing item:", "Élément en cours de traitement :", "Verarbeitetes Element:", "正在处理的项目：", "처리 중인 항목:");
            // A fixed initial progress text with the number built in. The formatted progress line
            // below is used for later updates.
            add(t, "Avanzamento: 0%", "Progress: 0%", "Progression : 0 %", "Fortschritt: 0%", "进度：0%", "진행률: 0%");
            add(t, "NASCONDI", "HIDE", "MASQUER", "AUSBLENDEN", "隐藏", "숨기기");
            add(t, "FERMA BACKUP", "STOP BACKUP", "ARRÊTER LA SAUVEGARDE", "SICHERUNG STOPPEN", "停止备份", "백업 중지");
            add(t, "Stato: backup attivo", "Status: backup active", "État : sauvegarde active", "Status: Sicherung aktiv", "状态：备份进行中", "상태: 백업 진행 중");
            add(t, "Elemento in elaborazione: ", "Processing item: ", "Élément en cours de traitement : ", "Verarbeitetes Element: ", "正在处理的项目：", "처리 중인 항목: ");
            // Contains three composite-format placeholders: percent, files done and total files.
            // Formatting it with 45, 9 and 20 gives "Progress: 45%   -   Files processed: 9/20" in
            // English. The French version adds a space before the percent sign, as French
            // typography expects. Every translation must keep all three placeholders, or
            // formatting would fail or drop values.
            add(t, "Avanzamento: {0}%   -   File elaborati: {1}/{2}", "Progress: {0}%   -   Files processed: {1}/{2}", "Progression : {0} %   -   Fichiers traités : {1}/{2}", "Fortschritt: {0}%   -   Verarbeitete Dateien: {1}/{2}", "进度：{0}%   -   已处理文件：{1}/{2}", "진행률: {0}%   -   처리된 파일: {1}/{2}");
            add(t, "Stato: arresto in corso...", "Status: stopping...", "État : arrêt en cours...", "Status: wird gestoppt...", "状态：正在停止...", "상태: 중지 중...");
            add(t, "ARRESTO IN CORSO...", "STOPPING...", "ARRÊT EN COURS...", "WIRD GESTOPPT...", "正在停止...", "중지 중...");
            // Each outcome has a pair of strings: an upper-case headline and a "Status:" line. The
            // pairs are errors (this one and the next), interruption/cancel (the two after) and
            // success (the last pair).
            add(t, "BACKUP TERMINATO CON ERRORI", "BACKUP FINISHED WITH ERRORS", "SAUVEGARDE TERMINÉE AVEC DES ERREURS", "SICHERUNG MIT FEHLERN BEENDET", "备份完成但有错误", "오류와 함께 백업 종료됨");
            add(t, "Stato: terminato con errori", "Status: finished with errors", "État : terminé avec des erreurs", "Status: mit Fehlern beendet", "状态：已完成但有错误", "상태: 오류와 함께 종료됨");
            add(t, "BACKUP INTERROTTO", "BACKUP INTERRUPTED", "SAUVEGARDE INTERROMPUE", "SICHERUNG UNTERBROCHEN", "备份已中断", "백업 중단됨");
            add(t, "Stato: operazione annullata", "Status: operation cancelled", "État : opération annulée", "Status: Vorgang abgebrochen", "状态：操作已取消", "상태: 작업 취소됨");
            add(t, "BACKUP COMPLETATO", "BACKUP COMPLETED", "SAUVEGARDE TERMINÉE", "SICHERUNG ABGESCHLOSSEN", "备份已完成", "백업 완료됨");
            add(t, "Stato: completato correttamente", "Status: completed successfully", "État : terminé avec succès", "Status: erfolgreich abgeschlossen", "状态：已成功完成", "상태: 성공적으로 완료됨");
            add(t, "CHIUDI", "CLOSE", "FERMER", "SCHLIESSEN", "关闭", "닫기");
        }

        /// <summary>
        /// Supplies the text for the archive explorer: the license and password prompts, the list
        /// columns, the extract and restore actions, and the path messages. Several of these
        /// strings are fragments meant to be joined with names or counts by the caller.
        /// </summary>
        private static void PopulateExplorerForms(
            System.Collections.Generic.Dictionary<string, string[]> t,
            Localization.AddDelegate add)
        {
            // The message states that opening an archive needs an activated, unexpired license.
            // Nothing in this method checks the license.
            add(t, "L'apertura richiede una licenza attivata e non scaduta.", "Opening requires an activated, non-expired license.", "L'ouverture nécessite une licence activée et non expirée.", "Zum Öffnen ist eine aktivierte, nicht abgelaufene Lizenz erforderlich.", "打开需要已激活且未过期的许可证。", "열려면 활성화되고 만료되지 않은 라이선스가 필요합니다.");
            // The archive extension is kept as written in every language. Only the surrounding
            // words are translated.
            add(t, "Archivio .emmebackup non trovato.", "Archive .emmebackup not found.", "Archive .emmebackup introuvable.", "Archiv .emmebackup nicht gefunden.", "未找到 .emmebackup 存档。", ".emmebackup 아카이브를 찾을 수 없습니다.");
            add(t, "Password archivio ZalnoNia", "ZalnoNia archive password", "Mot de passe de l'archive ZalnoNia", "ZalnoNia-Archivpasswort", "ZalnoNia 存档密码", "ZalnoNia 아카이브 비밀번호");
            add(t, "Inserisci la password dell'archivio .emmebackup:", "Enter the password for the .emmebackup archive:", "Saisissez le mot de passe de l'archive .emmebackup :", "Geben Sie das Passwort des .emmebackup-Archivs ein:", "请输入 .emmebackup 存档的密码：", ".emmebackup 아카이브 비밀번호를 입력하세요:");
            add(t, "APRI", "OPEN", "OUVRIR", "ÖFFNEN", "打开", "열기");
            add(t, "ANNULLA", "CANCEL", "ANNULER", "ABBRECHEN", "取消", "취소");
            add(t, "WelleVik - Esplora archivio", "WelleVik - Browse archive", "WelleVik - Explorer l'archive", "WelleVik - Archiv durchsuchen", "WelleVik - 浏览存档", "WelleVik - 아카이브 탐색");
            add(t, "Nome", "Name", "Nom", "Name", "名称", "이름");
            add(t, "Tipo", "Type", "Type", "Typ", "类型", "유형");
            add(t, "Dimensione", "Size", "Taille", "Größe", "大小", "크기");
            add(t, "Data", "Date", "Date", "Datum", "日期", "날짜");
            add(t, "CHIUDI", "CLOSE", "FERMER", "SCHLIESSEN", "关闭", "닫기");
            add(t, "RIPRISTINA ORIGINALE", "RESTORE ORIGINAL", "RESTAURER L'ORIGINAL", "ORIGINAL WIEDERHERSTELLEN", "还原到原始位置", "원본 복원");
            add(t, "ESTRAI / COPIA IN...", "EXTRACT / COPY TO...", "EXTRAIRE / COPIER VERS...", "EXTRAHIEREN / KOPIEREN NACH...", "提取/复制到...", "추출/복사...");
            // This fragment and the next one begin with four spaces, a bar and four spaces. They
            // are separators meant to be appended to a header line, so the padding must stay in
            // every translation.
            add(t, "    |    Creato: ", "    |    Created: ", "    |    Créé : ", "    |    Erstellt: ", "    |    创建时间：", "    |    생성: ");
            add(t, "    |    CIFRATO", "    |    ENCRYPTED", "    |    CHIFFRÉ", "    |    VERSCHLÜSSELT", "    |    已加密", "    |    암호화됨");
            // This label ends with a separator and a space, or a full-width colon in Chinese, so
            // that an item count can follow it directly.
            add(t, "Elementi nell'archivio: ", "Items in the archive: ", "Éléments dans l'archive : ", "Elemente im Archiv: ", "存档中的项目数：", "아카이브 항목 수: ");
            add(t, "Apertura backup", "Opening backup", "Ouverture de la sauvegarde", "Sicherung wird geöffnet", "打开备份", "백업 열기");
            add(t, "Backup", "Backup", "Sauvegarde", "Sicherung", "备份", "백업");
            add(t, "Cartella", "Folder", "Dossier", "Ordner", "文件夹", "폴더");
            add(t, "File", "File", "Fichier", "Datei", "文件", "파일");

            // Two blocks of strings appear in this method. This is the first call of the second
            // block, which covers selection checks, extract and restore dialogs, and path errors.
            add(t, "Selezionare almeno un file o una cartella.", "Select at least one file or folder.", "Sélectionnez au moins un fichier ou un dossier.", "Wählen Sie mindestens eine Datei oder einen Ordner aus.", "请至少选择一个文件或文件夹。", "파일이나 폴더를 하나 이상 선택하세요.");
            add(t, "Esplora backup", "Browse backup", "Explorer la sauvegarde", "Sicherung durchsuchen", "浏览备份", "백업 탐색");
            add(t, "Scegli dove copiare gli elementi selezionati", "Choose where to copy the selected items", "Choisissez où copier les éléments sélectionnés", "Wählen Sie, wohin die ausgewählten Elemente kopiert werden sollen", "选择要将所选项目复制到的位置", "선택한 항목을 복사할 위치 선택");
            // A confirmation question for restoring to original paths that warns existing files
            // with the same name will be replaced. Only the wording is defined here; the overwrite
            // itself is performed elsewhere.
            add(t, "Gli elementi selezionati verranno ripristinati nei percorsi originali. I file esistenti con lo stesso nome verranno sostituiti. Continuare?", "The selected items will be restored to their original paths. Existing files with the same name will be replaced. Continue?", "Les éléments sélectionnés seront restaurés à leurs emplacements d'origine. Les fichiers existants portant le même nom seront remplacés. Continuer ?", "Die ausgewählten Elemente werden an ihren ursprünglichen Pfaden wiederhergestellt. Vorhandene Dateien mit demselben Namen werden ersetzt. Fortfahren?", "所选项目将被还原到原始路径。同名的现有文件将被替换。是否继续？", "선택한 항목이 원래 경로로 복원됩니다. 같은 이름의 기존 파일은 교체됩니다. 계속하시겠습니까?");
            add(t, "Ripristina", "Restore", "Restaurer", "Wiederherstellen", "还原", "복원");
            // This prefix and the suffix below form a count message. The English result is
            // "Extraction completed: 7 files.", while Korean joins as "추출 완료: 7개 파일." because its
            // suffix has no leading space.
            add(t, "Estrazione completata: ", "Extraction completed: ", "Extraction terminée : ", "Extraktion abgeschlossen: ", "提取完成：", "추출 완료: ");
            add(t, " file.", " files.", " fichiers.", " Dateien.", " 个文件。", "개 파일.");
            add(t, "Operazione completata. File estratti: ", "Operation completed. Files extracted: ", "Opération terminée. Fichiers extraits : ", "Vorgang abgeschlossen. Extrahierte Dateien: ", "操作已完成。已提取文件数：", "작업 완료. 추출된 파일: ");
            add(t, "Estrazione backup", "Backup extraction", "Extraction de la sauvegarde", "Sicherungsextraktion", "备份提取", "백업 추출");
            add(t, "Percorso interno non valido.", "Invalid internal path.", "Chemin interne non valide.", "Ungültiger interner Pfad.", "内部路径无效。", "잘못된 내부 경로입니다.");
            // This fragment and the next surround a quoted item name. The translations move words
            // between the two pieces so that the first piece, the name and the second piece read
            // naturally when joined. In English the result is "The original path of 'x' cannot be
            // automatically reconstructed. Use EXTRACT / COPY TO...". In Chinese it is "无法自动重建 'x'
            // 的原始路径，请使用“提取/复制到...”".
            add(t, "Non è possibile ricostruire automaticamente il percorso originale di '", "The original path of '", "Impossible de reconstruire automatiquement le chemin d'origine de '", "Der ursprüngliche Pfad von '", "无法自动重建 '", "'의 원본 경로를 자동으로 재구성할 수 없습니다: '");
            add(t, "'. Usare ESTRAI / COPIA IN...", "' cannot be automatically reconstructed. Use EXTRACT / COPY TO...", "' ne peut pas être reconstruit automatiquement. Utilisez EXTRAIRE / COPIER VERS...", "' kann nicht automatisch wiederhergestellt werden. Verwenden Sie EXTRAHIEREN / KOPIEREN NACH...", "' 的原始路径，请使用“提取/复制到...”", "' EXTRACT / COPY TO...를 사용하세요.");
            // The invalid and unsafe prefixes each end with a separator so that the offending path
            // can be appended directly. Both are distinct from the invalid-path sentence without a
            // colon registered earlier in this method.
            add(t, "Percorso interno non valido: ", "Invalid internal path: ", "Chemin interne non valide : ", "Ungültiger interner Pfad: ", "内部路径无效：", "잘못된 내부 경로: ");
            add(t, "Percorso interno non sicuro: ", "Unsafe internal path: ", "Chemin interne non sécurisé : ", "Unsicherer interner Pfad: ", "内部路径不安全：", "안전하지 않은 내부 경로: ");
            add(t, "Backup cifrato", "Encrypted backup", "Sauvegarde chiffrée", "Verschlüsselte Sicherung", "已加密的备份", "암호화된 백업");
            // A second password prompt with its own title. It is worded for an archive already
            // known to be encrypted, while the earlier prompt just asks for the archive password.
            add(t, "Inserire la password usata per cifrare questo archivio:", "Enter the password used to encrypt this archive:", "Saisissez le mot de passe utilisé pour chiffrer cette archive :", "Geben Sie das Passwort ein, mit dem dieses Archiv verschlüsselt wurde:", "请输入用于加密此存档的密码：", "이 아카이브를 암호화하는 데 사용한 비밀번호를 입력하세요:");
        }
    }
}
