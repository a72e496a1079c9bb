/*
 * Fills a translation table with the interface text for the mail settings, the performance
 * settings, backup run and restore messages, and the backup profiles window. Each of the four
 * private static methods takes the same Dictionary and an add delegate typed in Localization, and
 * makes one add call per phrase. Every call passes the Italian wording first, then English,
 * French, German, Simplified Chinese and Korean. The methods keep no state of their own; their
 * only effect goes through add into the dictionary they are handed. Within this file each Italian
 * first argument appears only once.
 */
using System.Collections.Generic;

namespace WelleVik
{
    internal static partial class LocalizationStrings
    {
        // ---------------------------------------------------------------
        // SCHEDA MAIL — Invio del risultato del backup
        // ---------------------------------------------------------------
        private static void PopulateMailTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // Rows are positional, so every call must keep the six-language order. Uppercase
            // Italian labels stay uppercase in English, French and German. Chinese and Korean have
            // no letter case to carry it, so their rows read as ordinary text.
            add(t, "Invio del risultato del backup", "Sending the backup result", "Envoi du résultat de la sauvegarde", "Versand des Sicherungsergebnisses", "发送备份结果", "백업 결과 전송");
            add(t, "ABILITA INVIO EMAIL AL TERMINE DEL BACKUP", "ENABLE EMAIL AT THE END OF BACKUP", "ACTIVER L'ENVOI D'E-MAIL À LA FIN DE LA SAUVEGARDE", "E-MAIL NACH SICHERUNGSENDE AKTIVIEREN", "备份完成后启用邮件发送", "백업 완료 시 이메일 전송 사용");

            // The three send conditions run from widest to narrowest: always, on errors or a
            // failed run, and on failure only. "Errors" echoes the "Terminato con errori" outcome
            // further down, which is a finished run with problems rather than a failed one.
            add(t, "Invia sempre", "Always send", "Toujours envoyer", "Immer senden", "始终发送", "항상 전송");
            add(t, "Solo con errori o backup fallito", "Only on errors or failed backup", "Uniquement en cas d'erreurs ou d'échec de la sauvegarde", "Nur bei Fehlern oder fehlgeschlagener Sicherung", "仅在出错或备份失败时", "오류 또는 백업 실패 시에만");
            add(t, "Solo se il backup fallisce", "Only if the backup fails", "Uniquement si la sauvegarde échoue", "Nur wenn die Sicherung fehlschlägt", "仅在备份失败时", "백업이 실패한 경우에만");
            // These are two independent pairs: how much log to include (summary or full) and where
            // it goes (message body or attachment).
            add(t, "Log sintetico", "Summary log", "Journal synthétique", "Kurzprotokoll", "简要日志", "요약 로그");
            add(t, "Log completo", "Full log", "Journal complet", "Vollständiges Protokoll", "完整日志", "전체 로그");
            add(t, "Log nel testo della mail", "Log in the email body", "Journal dans le corps de l'e-mail", "Protokoll im E-Mail-Text", "日志在邮件正文中", "이메일 본문에 로그 포함");
            add(t, "Log come allegato", "Log as attachment", "Journal en pièce jointe", "Protokoll als Anhang", "日志作为附件", "로그를 첨부 파일로");
            add(t, "Quando inviare", "When to send", "Quand envoyer", "Wann gesendet werden soll", "何时发送", "전송 시점");
            // Punctuation follows each language's own rules and must survive edits: French puts a
            // space before the colon, and Chinese uses a full-width colon with no space.
            add(t, "Contenuto:", "Content:", "Contenu :", "Inhalt:", "内容：", "내용:");
            add(t, "Messaggio", "Message", "Message", "Nachricht", "邮件内容", "메시지");
            add(t, "Oggetto della mail", "Email subject", "Objet de l'e-mail", "E-Mail-Betreff", "邮件主题", "이메일 제목");
            // The recipient number is part of each translation, so every recipient slot needs its
            // own row; a fourth slot would need a fourth row.
            add(t, "Destinatario 1", "Recipient 1", "Destinataire 1", "Empfänger 1", "收件人 1", "받는 사람 1");
            add(t, "Destinatario 2", "Recipient 2", "Destinataire 2", "Empfänger 2", "收件人 2", "받는 사람 2");
            add(t, "Destinatario 3", "Recipient 3", "Destinataire 3", "Empfänger 3", "收件人 3", "받는 사람 3");
            add(t, "Nome mittente", "Sender name", "Nom de l'expéditeur", "Absendername", "发件人姓名", "보낸 사람 이름");
            add(t, "Indirizzo mittente", "Sender address", "Adresse de l'expéditeur", "Absenderadresse", "发件人地址", "보낸 사람 주소");
            add(t, "Metodo di invio", "Sending method", "Méthode d'envoi", "Versandmethode", "发送方式", "전송 방법");
            // The SSL/TLS switch goes with the SMTP server and port rows below. The Gmail rows
            // cover the alternative method, which signs in through the browser instead.
            add(t, "Usa SSL/TLS", "Use SSL/TLS", "Utiliser SSL/TLS", "SSL/TLS verwenden", "使用 SSL/TLS", "SSL/TLS 사용");
            add(t, "Usa Gmail con autenticazione web", "Use Gmail with web authentication", "Utiliser Gmail avec authentification web", "Gmail mit Web-Authentifizierung verwenden", "使用带网页身份验证的 Gmail", "웹 인증으로 Gmail 사용");
            // The connect and disconnect labels are separate rows, not one toggled string, so each
            // language holds both wordings.
            add(t, "COLLEGA ACCOUNT GMAIL", "CONNECT GMAIL ACCOUNT", "CONNECTER LE COMPTE GMAIL", "GMAIL-KONTO VERBINDEN", "连接 Gmail 账户", "Gmail 계정 연결");
            add(t, "SCOLLEGA ACCOUNT GMAIL", "DISCONNECT GMAIL ACCOUNT", "DÉCONNECTER LE COMPTE GMAIL", "GMAIL-KONTO TRENNEN", "断开 Gmail 账户连接", "Gmail 계정 연결 해제");
            add(t, "Non collegato", "Not connected", "Non connecté", "Nicht verbunden", "未连接", "연결되지 않음");
            // "INVIO IN CORSO..." is the busy counterpart of the test-mail button label two rows
            // below. Both are uppercase, so they match in the languages that have case.
            add(t, "INVIO IN CORSO...", "SENDING...", "ENVOI EN COURS...", "WIRD GESENDET...", "正在发送...", "전송 중...");
            add(t, "INVIA MAIL DI PROVA", "SEND TEST EMAIL", "ENVOYER UN E-MAIL DE TEST", "TEST-E-MAIL SENDEN", "发送测试邮件", "테스트 메일 보내기");
            add(t, "Server SMTP", "SMTP server", "Serveur SMTP", "SMTP-Server", "SMTP 服务器", "SMTP 서버");
            add(t, "Porta", "Port", "Port", "Port", "端口", "포트");
            // The trailing ellipsis marks a wait with no end time. It is kept as three plain dots
            // in the European languages and in Korean.
            add(t, "Attendi il completamento nel browser...", "Waiting for completion in the browser...", "Attente de la fin dans le navigateur...", "Warte auf Abschluss im Browser...", "正在等待浏览器中完成...", "브라우저에서 완료를 기다리는 중...");
            add(t, "Account collegato", "Account connected", "Compte connecté", "Konto verbunden", "账户已连接", "계정 연결됨");
            // The trailing space separates the label from the value joined after it. The Chinese
            // text ends in a full-width colon with no space, because that colon already carries
            // its own spacing.
            add(t, "Collegato: ", "Connected: ", "Connecté : ", "Verbunden: ", "已连接：", "연결됨: ");
            add(t, "Collegamento non completato", "Connection not completed", "Connexion non terminée", "Verbindung nicht abgeschlossen", "连接未完成", "연결이 완료되지 않음");
            add(t, "Collegamento Gmail", "Gmail connection", "Connexion Gmail", "Gmail-Verbindung", "Gmail 连接", "Gmail 연결");
            // This is a confirmation question that warns about the loss of Gmail sending. French
            // keeps its space before "?", and the other languages end directly on their question
            // mark.
            add(t, "Scollegare l'account Gmail? L'invio dei log tramite Gmail smetterà di funzionare finché non ricollegherai un account.", "Disconnect the Gmail account? Sending logs via Gmail will stop working until you reconnect an account.", "Déconnecter le compte Gmail ? L'envoi des journaux via Gmail cessera de fonctionner jusqu'à ce que vous reconnectiez un compte.", "Gmail-Konto trennen? Der Versand von Protokollen über Gmail funktioniert erst wieder, wenn Sie ein Konto erneut verbinden.", "断开 Gmail 账户连接？在重新连接账户之前，将无法通过 Gmail 发送日志。", "Gmail 계정 연결을 해제하시겠습니까? 계정을 다시 연결할 때까지 Gmail을 통한 로그 전송이 중단됩니다.");
            add(t, "Account Gmail collegato correttamente.", "Gmail account connected successfully.", "Compte Gmail connecté avec succès.", "Gmail-Konto erfolgreich verbunden.", "Gmail 账户已成功连接。", "Gmail 계정이 성공적으로 연결되었습니다.");
            add(t, "Account Gmail scollegato.", "Gmail account disconnected.", "Compte Gmail déconnecté.", "Gmail-Konto getrennt.", "Gmail 账户已断开连接。", "Gmail 계정 연결이 해제되었습니다.");
        }

        // ---------------------------------------------------------------
        // SCHEDA PRESTAZIONI E VERIFICA
        // ---------------------------------------------------------------
        private static void PopulatePerformanceTab(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // This is the long tab heading. The short "Prestazioni" row at the end of this method
            // is separate Italian text with its own translations, so changing one does not change
            // the other.
            add(t, "Prestazioni e verifica", "Performance and verification", "Performances et vérification", "Leistung und Prüfung", "性能与校验", "성능 및 검증");
            // The "1." and "2." section numbers are inside the text of every language, so
            // reordering the sections means editing all six strings in both rows.
            add(t, "1. Profilo prestazioni", "1. Performance profile", "1. Profil de performance", "1. Leistungsprofil", "1. 性能配置", "1. 성능 프로필");

            // There are four profile names, and the last, "Personalizzato", is named again in the
            // hint below. Renaming it means the hint must follow in each language; the Chinese
            // hint quotes it as “自定义”.
            add(t, "Sicuro e verificato", "Safe and verified", "Sûr et vérifié", "Sicher und geprüft", "安全并已校验", "안전 및 검증됨");
            add(t, "Bilanciato (consigliato)", "Balanced (recommended)", "Équilibré (recommandé)", "Ausgewogen (empfohlen)", "均衡（推荐）", "균형(권장)");
            add(t, "Veloce", "Fast", "Rapide", "Schnell", "快速", "빠름");
            add(t, "Personalizzato", "Custom", "Personnalisé", "Benutzerdefiniert", "自定义", "사용자 지정");

            // This hint must name the Custom profile exactly as the row above translates it, or
            // users will look for a choice that is not there.
            add(t, "I profili impostano automaticamente i valori. Selezionando Personalizzato puoi modificarli liberamente.", "Profiles set the values automatically. Select Custom to change them freely.", "Les profils définissent les valeurs automatiquement. Sélectionnez Personnalisé pour les modifier librement.", "Profile setzen die Werte automatisch. Wähle Benutzerdefiniert, um sie frei zu ändern.", "配置文件会自动设置这些数值。选择“自定义”可自由修改。", "프로필이 값을 자동으로 설정합니다. 자유롭게 변경하려면 사용자 지정을 선택하세요.");
            add(t, "2. Parametri del profilo", "2. Profile parameters", "2. Paramètres du profil", "2. Profilparameter", "2. 配置参数", "2. 프로필 매개변수");
            // The ranges 1-32 and 1-64 and the "local disk = 1" note exist only as label text
            // here. If the accepted limits change, all six translations of each of these three
            // labels must be edited by hand.
            add(t, "Copie contemporanee NAS/rete (1-32; disco locale = 1):", "Simultaneous NAS/network copies (1-32; local disk = 1):", "Copies simultanées NAS/réseau (1-32 ; disque local = 1) :", "Gleichzeitige NAS-/Netzwerkkopien (1-32; lokale Festplatte = 1):", "同时进行的 NAS/网络复制数 (1-32；本地磁盘 = 1)：", "동시 NAS/네트워크 복사 수 (1-32; 로컬 디스크 = 1):");
            add(t, "Trasferimenti cloud contemporanei (1-32):", "Simultaneous cloud transfers (1-32):", "Transferts cloud simultanés (1-32) :", "Gleichzeitige Cloud-Übertragungen (1-32):", "同时进行的云传输数 (1-32)：", "동시 클라우드 전송 수 (1-32):");
            add(t, "Controlli cloud contemporanei (1-64):", "Simultaneous cloud checks (1-64):", "Vérifications cloud simultanées (1-64) :", "Gleichzeitige Cloud-Prüfungen (1-64):", "同时进行的云校验数 (1-64)：", "동시 클라우드 확인 수 (1-64):");
            // These are checkbox labels for skipping unchanged files and for keeping a catalog of
            // the last backup. Their wording is the same in spirit across languages, but none of
            // them is a key to another row.
            add(t, "Salta rapidamente i file già presenti e invariati", "Quickly skip files already present and unchanged", "Ignorer rapidement les fichiers déjà présents et inchangés", "Bereits vorhandene, unveränderte Dateien schnell überspringen", "快速跳过已存在且未更改的文件", "이미 있고 변경되지 않은 파일은 빠르게 건너뛰기");
            add(t, "Mantieni un catalogo locale dell'ultimo backup", "Keep a local catalog of the last backup", "Conserver un catalogue local de la dernière sauvegarde", "Lokalen Katalog des letzten Backups führen", "保留最近一次备份的本地目录", "마지막 백업의 로컬 카탈로그 유지");
            // The Italian adjectives are feminine to agree with "verifica" and "compressione".
            // "Rapida" has one row, so any list that shows it gets the same translation. "Veloce"
            // is separate Italian text that also gives "Fast", so each can be changed on its own.
            add(t, "Nessuna", "None", "Aucune", "Keine", "无", "없음");
            add(t, "Rapida", "Fast", "Rapide", "Schnell", "快速", "빠름");
            add(t, "Completa", "Full", "Complète", "Vollständig", "完整", "전체");
            add(t, "Bilanciata", "Balanced", "Équilibrée", "Ausgewogen", "均衡", "균형");
            add(t, "Massima", "Maximum", "Maximale", "Maximal", "最大", "최대");
            add(t, "Verifica dopo il trasferimento:", "Verify after transfer:", "Vérification après transfert :", "Prüfung nach der Übertragung:", "传输后校验：", "전송 후 확인:");
            add(t, "Compressione archivio .emmebackup:", "Compression of .emmebackup archive:", "Compression de l'archive .emmebackup :", "Komprimierung des .emmebackup-Archivs:", ".emmebackup 存档压缩：", ".emmebackup 아카이브 압축:");
            // The hint explains the three compression levels by the names in the "Rapida",
            // "Bilanciata" and "Massima" rows. A renamed level must be renamed here too, in every
            // language.
            add(t, "Rapida = massima velocita; Bilanciata = compromesso consigliato; Massima = file piu piccolo ma maggiore uso CPU.", "Fast = maximum speed; Balanced = recommended trade-off; Maximum = smaller file but higher CPU usage.", "Rapide = vitesse maximale ; Équilibrée = compromis recommandé ; Maximale = fichier plus petit mais usage CPU plus élevé.", "Schnell = maximale Geschwindigkeit; Ausgewogen = empfohlener Kompromiss; Maximal = kleinere Datei, aber höhere CPU-Auslastung.", "快速 = 最高速度；均衡 = 推荐的折中方案；最大 = 文件更小但 CPU 占用更高。", "빠름 = 최고 속도; 균형 = 권장 절충안; 최대 = 파일은 작아지지만 CPU 사용량 증가.");
            // These five fragments are shaped to be joined with values between them, which is why
            // each ends or begins with a space and later ones start with " | ". With NAS copies 4,
            // cloud transfers 8 and checks 16, the English reads "Current settings: NAS copies 4 |
            // cloud transfers 8 | cloud checks 16 | ...". Trimming the spaces would run numbers
            // into words.
            add(t, "Impostazioni correnti: copie NAS ", "Current settings: NAS copies ", "Paramètres actuels : copies NAS ", "Aktuelle Einstellungen: NAS-Kopien ", "当前设置：NAS 复制数 ", "현재 설정: NAS 복사 ");
            add(t, " | trasferimenti cloud ", " | cloud transfers ", " | transferts cloud ", " | Cloud-Übertragungen ", " | 云传输 ", " | 클라우드 전송 ");
            add(t, " | controlli cloud ", " | cloud checks ", " | vérifications cloud ", " | Cloud-Prüfungen ", " | 云校验 ", " | 클라우드 확인 ");
            add(t, " | verifica ", " | verification ", " | vérification ", " | Prüfung ", " | 校验 ", " | 확인 ");
            // The ".emmebackup" extension is left untranslated in every language, because it names
            // the archive file type rather than describing it.
            add(t, " | compressione .emmebackup ", " | .emmebackup compression ", " | compression .emmebackup ", " | .emmebackup-Komprimierung ", " | .emmebackup 压缩 ", " | .emmebackup 압축 ");
            // This is the short tab title, kept distinct from the long heading at the top of this
            // method.
            add(t, "Prestazioni", "Performance", "Performances", "Leistung", "性能", "성능");
        }

        // ---------------------------------------------------------------
        // ARCHIVIO, ESECUZIONE E RIPRISTINO
        // ---------------------------------------------------------------
        private static void PopulateBackupExecutionAndRestore(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            add(t, "Archivio ZalnoNia", "ZalnoNia Archive", "Archive ZalnoNia", "ZalnoNia-Archiv", "ZalnoNia 存档", "ZalnoNia 아카이브");
            // This advice tells users to choose single-archive encryption for the .emmebackup
            // container. Its wording must stay consistent with the encryption choices the
            // interface actually offers.
            add(t, "L'archivio proprietario .emmebackup usa un unico contenitore. Se abiliti la crittografia seleziona l'archivio unico, non la cifratura per singolo file.", "The proprietary .emmebackup archive uses a single container. If you enable encryption, select the single archive, not per-file encryption.", "L'archive propriétaire .emmebackup utilise un seul conteneur. Si vous activez le chiffrement, sélectionnez l'archive unique, pas le chiffrement par fichier.", "Das proprietäre .emmebackup-Archiv verwendet einen einzigen Container. Wenn Sie die Verschlüsselung aktivieren, wählen Sie das einzelne Archiv, nicht die dateibasierte Verschlüsselung.", "专有 .emmebackup 存档使用单一容器。如果启用加密，请选择单一存档，而不是按文件加密。", "전용 .emmebackup 아카이브는 단일 컨테이너를 사용합니다. 암호화를 활성화하는 경우 파일별 암호화가 아닌 단일 아카이브를 선택하세요.");
            // These are two validation messages: one for a password and its confirmation that
            // differ, and one for a missing password.
            add(t, "Le password di crittografia non coincidono.", "The encryption passwords do not match.", "Les mots de passe de chiffrement ne correspondent pas.", "Die Verschlüsselungspasswörter stimmen nicht überein.", "加密密码不一致。", "암호화 비밀번호가 일치하지 않습니다.");
            add(t, "Inserire una password di crittografia.", "Enter an encryption password.", "Saisissez un mot de passe de chiffrement.", "Geben Sie ein Verschlüsselungspasswort ein.", "请输入加密密码。", "암호화 비밀번호를 입력하세요.");
            // This fragment pair wraps a configuration name in apostrophes. With the name
            // "Office", English reads "Configuration 'Office' saved and set as the configuration
            // in use." Korean attaches its particle straight after the closing apostrophe, so no
            // space may be added there.
            add(t, "Configurazione '", "Configuration '", "Configuration '", "Konfiguration '", "配置 '", "구성 '");
            add(t, "' salvata e impostata come configurazione in uso.", "' saved and set as the configuration in use.", "' enregistrée et définie comme configuration utilisée.", "' gespeichert und als verwendete Konfiguration festgelegt.", "' 已保存并设为使用中的配置。", "'가 저장되고 사용 중인 구성으로 설정되었습니다.");
            // Each translation ends in two CR LF pairs, which leave a blank line before whatever
            // text is appended after this sentence. Dropping them in one language would run that
            // text straight on.
            add(t, "La configurazione e stata salvata, ma la pianificazione non e stata applicata.\r\n\r\n", "The configuration was saved, but the schedule was not applied.\r\n\r\n", "La configuration a été enregistrée, mais la planification n'a pas été appliquée.\r\n\r\n", "Die Konfiguration wurde gespeichert, aber der Zeitplan wurde nicht angewendet.\r\n\r\n", "配置已保存，但计划未应用。\r\n\r\n", "구성이 저장되었지만 일정이 적용되지 않았습니다.\r\n\r\n");
            add(t, "La sorgente è già presente.", "The source is already present.", "La source est déjà présente.", "Die Quelle ist bereits vorhanden.", "该源已存在。", "이미 있는 소스입니다.");
            // There are two interruption messages, one naming the user as the cause and one
            // without a cause. The first row is a short title-style label.
            add(t, "Operazione annullata", "Operation cancelled", "Opération annulée", "Vorgang abgebrochen", "操作已取消", "작업이 취소됨");
            add(t, "Backup interrotto dall'utente.", "Backup interrupted by the user.", "Sauvegarde interrompue par l'utilisateur.", "Sicherung vom Benutzer unterbrochen.", "备份已被用户中断。", "사용자가 백업을 중단했습니다.");
            add(t, "Backup interrotto.", "Backup interrupted.", "Sauvegarde interrompue.", "Sicherung unterbrochen.", "备份已中断。", "백업이 중단되었습니다.");
            // The outcomes run from "finished with errors" through "completed with warnings" to
            // "completed successfully". Several languages use "warnings" where Italian says
            // "segnalazioni", and that meaning should stay the same when edited.
            add(t, "Terminato con errori", "Finished with errors", "Terminé avec des erreurs", "Mit Fehlern beendet", "已完成但有错误", "오류와 함께 종료됨");
            add(t, "Sono presenti segnalazioni nel log.", "There are issues reported in the log.", "Des problèmes sont signalés dans le journal.", "Im Protokoll sind Meldungen vorhanden.", "日志中存在提示信息。", "로그에 알림이 있습니다.");
            add(t, "Backup completato con segnalazioni. Controllare il log.", "Backup completed with warnings. Check the log.", "Sauvegarde terminée avec des avertissements. Vérifiez le journal.", "Sicherung mit Meldungen abgeschlossen. Protokoll prüfen.", "备份已完成，但有提示。请查看日志。", "경고와 함께 백업이 완료되었습니다. 로그를 확인하세요.");
            add(t, "Backup completato correttamente.", "Backup completed successfully.", "Sauvegarde terminée avec succès.", "Sicherung erfolgreich abgeschlossen.", "备份已成功完成。", "백업이 성공적으로 완료되었습니다.");
            add(t, "Errore backup", "Backup error", "Erreur de sauvegarde", "Sicherungsfehler", "备份错误", "백업 오류");
            // Both rows exist because the uppercase button text and the sentence-case status text
            // are different strings. In Chinese and Korean they translate identically.
            add(t, "ARRESTO IN CORSO...", "STOPPING...", "ARRÊT EN COURS...", "WIRD BEENDET...", "正在停止...", "중지 중...");
            add(t, "Arresto in corso...", "Stopping...", "Arrêt en cours...", "Wird beendet...", "正在停止...", "중지 중...");
            // The sentence about reopening the window quotes this button label in every language.
            // Changing the label here means changing that quotation in the same language.
            add(t, "MOSTRA BACKUP IN CORSO", "SHOW BACKUP IN PROGRESS", "AFFICHER LA SAUVEGARDE EN COURS", "LAUFENDE SICHERUNG ANZEIGEN", "显示正在进行的备份", "진행 중인 백업 표시");
            add(t, "Backup in corso - finestra attività nascosta", "Backup in progress - activity window hidden", "Sauvegarde en cours - fenêtre d'activité masquée", "Sicherung läuft - Aktivitätsfenster ausgeblendet", "备份进行中 - 活动窗口已隐藏", "백업 진행 중 - 활동 창 숨김");
            add(t, "Backup ancora in corso", "Backup still in progress", "Sauvegarde toujours en cours", "Sicherung läuft noch", "备份仍在进行中", "백업이 계속 진행 중");
            // The quoted button text matches the "MOSTRA BACKUP IN CORSO" row in all six
            // languages; Chinese marks it with “ ”. It also sends the user to the program's icon
            // in the Windows notification area as a second route.
            add(t, "Per riaprire la finestra premi MOSTRA BACKUP IN CORSO nel programma, oppure fai doppio clic sull'icona ZalnoNia nell'area di notifica di Windows.", "To reopen the window, press SHOW BACKUP IN PROGRESS in the program, or double-click the ZalnoNia icon in the Windows notification area.", "Pour rouvrir la fenêtre, appuyez sur AFFICHER LA SAUVEGARDE EN COURS dans le programme, ou double-cliquez sur l'icône ZalnoNia dans la zone de notification Windows.", "Um das Fenster wieder zu öffnen, klicken Sie im Programm auf LAUFENDE SICHERUNG ANZEIGEN, oder doppelklicken Sie auf das ZalnoNia-Symbol im Windows-Infobereich.", "要重新打开窗口，请在程序中点击“显示正在进行的备份”，或双击 Windows 通知区域中的 ZalnoNia 图标。", "창을 다시 열려면 프로그램에서 진행 중인 백업 표시를 누르거나 Windows 알림 영역의 ZalnoNia 아이콘을 두 번 클릭하세요.");
            add(t, "Non sono ancora presenti log.", "There are no logs yet.", "Il n'y a pas encore de journaux.", "Es sind noch keine Protokolle vorhanden.", "尚无日志。", "아직 로그가 없습니다.");
            // These are file-picker and folder-picker captions plus the password prompt for
            // restoring an encrypted backup, in the order a restore asks for them.
            add(t, "Seleziona il backup crittografato da ripristinare", "Select the encrypted backup to restore", "Sélectionnez la sauvegarde chiffrée à restaurer", "Wählen Sie die zu wiederherstellende verschlüsselte Sicherung", "选择要还原的加密备份", "복원할 암호화된 백업 선택");
            // The "(*.*)" pattern is identical in every language; only the words before it are
            // translated.
            add(t, "Tutti i file (*.*)", "All files (*.*)", "Tous les fichiers (*.*)", "Alle Dateien (*.*)", "所有文件 (*.*)", "모든 파일(*.*)");
            add(t, "Seleziona la cartella in cui ripristinare i dati", "Select the folder in which to restore the data", "Sélectionnez le dossier dans lequel restaurer les données", "Wählen Sie den Ordner, in dem die Daten wiederhergestellt werden sollen", "选择要还原数据的文件夹", "데이터를 복원할 폴더 선택");
            add(t, "Inserisci la password del backup crittografato", "Enter the password for the encrypted backup", "Saisissez le mot de passe de la sauvegarde chiffrée", "Geben Sie das Passwort der verschlüsselten Sicherung ein", "请输入加密备份的密码", "암호화된 백업의 비밀번호를 입력하세요");
            add(t, "Ripristino completato.", "Restore completed.", "Restauration terminée.", "Wiederherstellung abgeschlossen.", "还原已完成。", "복원이 완료되었습니다.");
            add(t, "Errore ripristino", "Restore error", "Erreur de restauration", "Wiederherstellungsfehler", "还原错误", "복원 오류");
            // This question asks the user to confirm both stopping the backup and exiting, so its
            // wording must make clear that answering yes does both.
            add(t, "È in corso un backup. Vuoi interromperlo e uscire?", "A backup is in progress. Do you want to stop it and exit?", "Une sauvegarde est en cours. Voulez-vous l'interrompre et quitter ?", "Eine Sicherung läuft. Möchten Sie sie abbrechen und beenden?", "备份正在进行中。是否要中断并退出？", "백업이 진행 중입니다. 중단하고 종료하시겠습니까?");
            // "Mail" is the same in the four European languages, but the row is still needed so
            // Chinese and Korean get their own text.
            add(t, "Mail", "Mail", "Mail", "Mail", "邮件", "메일");
        }

        // ---------------------------------------------------------------
        // PROFILI DI BACKUP (BackupProfilesForm)
        // ---------------------------------------------------------------
        private static void PopulateBackupProfilesForm(Dictionary<string, string[]> t, Localization.AddDelegate add)
        {
            // This is the window title. "Profili backup" further down is different Italian text
            // with the same translations, so the two rows must be edited separately.
            add(t, "Profili di backup", "Backup profiles", "Profils de sauvegarde", "Sicherungsprofile", "备份配置文件", "백업 프로필");
            add(t, "PROFILI DI BACKUP INDIPENDENTI", "INDEPENDENT BACKUP PROFILES", "PROFILS DE SAUVEGARDE INDÉPENDANTS", "UNABHÄNGIGE SICHERUNGSPROFILE", "独立备份配置文件", "독립적인 백업 프로필");
            add(t, "Profilo", "Profile", "Profil", "Profil", "配置文件", "프로필");
            add(t, "Pianificazione", "Schedule", "Planification", "Zeitplan", "计划", "일정");
            add(t, "Destinazione", "Destination", "Destination", "Ziel", "目标", "대상");
            add(t, "Ultima esecuzione", "Last run", "Dernière exécution", "Letzte Ausführung", "上次运行", "마지막 실행");
            // This sentence tells users that profiles are independent and that overlapping runs
            // are queued. Its promise should match how profiles are actually run.
            add(t, "Ogni profilo conserva sorgenti, destinazione, opzioni e pianificazione proprie. Se due orari si sovrappongono, il secondo backup viene messo in coda.", "Each profile keeps its own sources, destination, options and schedule. If two times overlap, the second backup is queued.", "Chaque profil conserve ses propres sources, destination, options et planification. Si deux horaires se chevauchent, la seconde sauvegarde est mise en file d'attente.", "Jedes Profil behält seine eigenen Quellen, sein Ziel, seine Optionen und seinen Zeitplan. Wenn sich zwei Zeiten überschneiden, wird die zweite Sicherung in die Warteschlange gestellt.", "每个配置文件都保留各自的源、目标、选项和计划。如果两个时间重叠，第二个备份将排队等待。", "각 프로필은 고유한 소스, 대상, 옵션, 일정을 유지합니다. 두 시간이 겹치면 두 번째 백업은 대기열에 들어갑니다.");
            // These button labels are uppercase in the languages that have case.
            add(t, "NUOVO", "NEW", "NOUVEAU", "NEU", "新建", "새로 만들기");
            add(t, "MODIFICA", "EDIT", "MODIFIER", "BEARBEITEN", "编辑", "수정");
            add(t, "DUPLICA", "DUPLICATE", "DUPLIQUER", "DUPLIZIEREN", "复制", "복제");
            add(t, "ELIMINA", "DELETE", "SUPPRIMER", "LÖSCHEN", "删除", "삭제");
            add(t, "ESEGUI ORA", "RUN NOW", "EXÉCUTER MAINTENANT", "JETZT AUSFÜHREN", "立即运行", "지금 실행");
            add(t, "CHIUDI", "CLOSE", "FERMER", "SCHLIESSEN", "关闭", "닫기");
            // These are placeholders for a profile that has never run and for a missing schedule.
            // The second keeps its parentheses, full-width in Chinese.
            add(t, "Mai eseguito", "Never run", "Jamais exécuté", "Nie ausgeführt", "从未运行", "실행한 적 없음");
            add(t, "(non impostata)", "(not set)", "(non définie)", "(nicht festgelegt)", "（未设置）", "(설정되지 않음)");
            // The two leading spaces set the marker apart from the profile name it is appended to,
            // as in "Daily backup  [IN USE]".
            add(t, "  [IN USO]", "  [IN USE]", "  [EN COURS D'UTILISATION]", "  [IN VERWENDUNG]", "  [使用中]", "  [사용 중]");
            add(t, "Disattivata", "Disabled", "Désactivée", "Deaktiviert", "已禁用", "비활성화됨");
            // "Una volta - " ends in a dash and a space so that a date or time can follow. Plain
            // "Una volta" is the bare schedule kind.
            add(t, "Una volta - ", "Once - ", "Une fois - ", "Einmal - ", "一次 - ", "한 번 - ");
            add(t, "Una volta", "Once", "Une fois", "Einmal", "一次", "한 번");
            add(t, "Settimanale", "Weekly", "Hebdomadaire", "Wöchentlich", "每周", "매주");
            add(t, "Giornaliera", "Daily", "Quotidienne", "Täglich", "每天", "매일");
            // This fills the slot where a time would go when none is set. It is lowercase in the
            // languages that have case.
            add(t, "orario non impostato", "time not set", "horaire non défini", "keine Uhrzeit festgelegt", "未设置时间", "시간이 설정되지 않음");
            add(t, "Duplica profilo", "Duplicate profile", "Dupliquer le profil", "Profil duplizieren", "复制配置文件", "프로필 복제");
            add(t, "Nome del nuovo profilo:", "Name of the new profile:", "Nom du nouveau profil :", "Name des neuen Profils:", "新配置文件名称：", "새 프로필 이름:");
            // This is a suffix for a duplicated profile's default name: "Home" becomes "Home -
            // copy". Its leading space and dash are part of every translation.
            add(t, " - copia", " - copy", " - copie", " - Kopie", " - 副本", " - 사본");
            // This message is shown when a chosen profile name is already taken.
            add(t, "Esiste gia un profilo con questo nome.", "A profile with this name already exists.", "Un profil avec ce nom existe déjà.", "Ein Profil mit diesem Namen existiert bereits.", "已存在同名的配置文件。", "이 이름의 프로필이 이미 있습니다.");
            add(t, "Profili backup", "Backup profiles", "Profils de sauvegarde", "Sicherungsprofile", "备份配置文件", "백업 프로필");
            // This pair wraps a profile name in apostrophes. German and Korean move the verb into
            // the second fragment ("Profil '" … "' und den zugehörigen Windows-Zeitplan
            // löschen?"), so each fragment only makes sense together with its partner and must be
            // translated as a pair.
            add(t, "Eliminare il profilo '", "Delete the profile '", "Supprimer le profil '", "Profil '", "删除配置文件 '", "프로필 '");
            add(t, "' e la sua pianificazione Windows?", "' and its Windows schedule?", "' et sa planification Windows ?", "' und den zugehörigen Windows-Zeitplan löschen?", "' 及其 Windows 计划任务？", "' 및 관련 Windows 예약을 삭제하시겠습니까?");
        }
    }
}
