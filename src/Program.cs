using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenroRel
{
    internal sealed class AssistantForm : Form
    {
        private readonly BelvilixApiClient client = new BelvilixApiClient();
        private readonly string startupMessage;
        private readonly Panel authPanel = new Panel();
        private readonly Panel dashboardPanel = new Panel();

        private readonly Button loginTabButton = new Button();
        private readonly Button registerTabButton = new Button();
        private readonly Label accountLabel = new Label();
        private readonly Label emailLabel = new Label();
        private readonly Label passwordLabel = new Label();
        private readonly Label confirmPasswordLabel = new Label();
        private readonly Label verificationLabel = new Label();
        private readonly Label inviteLabel = new Label();
        private readonly TextBox accountText = new TextBox();
        private readonly TextBox emailText = new TextBox();
        private readonly TextBox passwordText = new TextBox();
        private readonly TextBox confirmPasswordText = new TextBox();
        private readonly TextBox verificationText = new TextBox();
        private readonly TextBox inviteText = new TextBox();
        private readonly Button sendCodeButton = new Button();
        private readonly Button submitAuthButton = new Button();
        private readonly Label authStatusLabel = new Label();
        private readonly Button authWebButton = new Button();
        private readonly Button authPurchaseButton = new Button();

        private readonly Label accountTitleLabel = new Label();
        private readonly Label balanceLabel = new Label();
        private readonly Label usedQuotaLabel = new Label();
        private readonly Label requestCountLabel = new Label();
        private readonly TextBox baseUrlText = new TextBox();
        private readonly TextBox apiKeyText = new TextBox();
        private readonly ComboBox pricingModelCombo = new ComboBox();
        private readonly Label inputPriceLabel = new Label();
        private readonly Label outputPriceLabel = new Label();
        private readonly Label cachePriceLabel = new Label();
        private readonly TextBox cardKeyText = new TextBox();
        private readonly Button redeemButton = new Button();
        private readonly Button configButton = new Button();
        private readonly Label dashboardStatusLabel = new Label();
        private readonly System.Windows.Forms.Timer verificationTimer = new System.Windows.Forms.Timer();

        private AccountSnapshot currentSnapshot;
        private bool registerMode;
        private int verificationSeconds;

        internal AssistantForm(string startupMessage)
        {
            // A null message is stored as "", so later checks only need IsNullOrWhiteSpace.
            this.startupMessage = startupMessage ?? "";
            Text = "BELVILIX API 桌面助手";
            StartPosition = FormStartPosition.CenterScreen;
            // Minimum and maximum sizes equal the client size, so the window cannot be resized.
            // Every control is placed at absolute coordinates that rely on this.
            ClientSize = new Size(960, 650);
            MinimumSize = new Size(960, 650);
            MaximumSize = new Size(960, 650);
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(241, 245, 249);
            MaximizeBox = false;
            // Enter submits the login or registration form.
            AcceptButton = submitAuthButton;

            BuildBrandPanel();
            BuildAuthPanel();
            BuildDashboardPanel();
            verificationTimer.Interval = 1000;
            verificationTimer.Tick += VerificationTimerTick;
            Shown += FormShown;
        }

        private void BuildBrandPanel()
        {
            var brand = new Panel();
            brand.Dock = DockStyle.Left;
            brand.Width = 285;
            brand.BackColor = Color.FromArgb(30, 64, 175);
            Controls.Add(brand);

            var mark = new Label();
            mark.Text = "ZA";
            mark.TextAlign = ContentAlignment.MiddleCenter;
            mark.Font = new Font(Font.FontFamily, 18.0f, FontStyle.Bold);
            mark.ForeColor = Color.FromArgb(30, 64, 175);
            mark.BackColor = Color.White;
            mark.Location = new Point(34, 42);
            mark.Size = new Size(58, 58);
            brand.Controls.Add(mark);

            var title = new Label();
            title.Text = "BELVILIX API";
            title.Font = new Font(Font.FontFamily, 23.0f, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.Location = new Point(32, 125);
            title.Size = new Size(220, 46);
            brand.Controls.Add(title);

            var subtitle = new Label();
            subtitle.Text = "DeepSeek Harness (DSH)\r\n账户与配置助手";
            subtitle.Font = new Font(Font.FontFamily, 12.0f, FontStyle.Regular);
            subtitle.ForeColor = Color.FromArgb(219, 234, 254);
            subtitle.Location = new Point(35, 181);
            subtitle.Size = new Size(215, 62);
            brand.Controls.Add(subtitle);

            AddBrandFeature(brand, 292, "登录后查看余额和 API Key");
            AddBrandFeature(brand, 337, "额度卡直接兑换到当前账号");
            AddBrandFeature(brand, 382, "一键配置 DeepSeek Harness");
            AddBrandFeature(brand, 427, "Claude Opus 5.5 / Gemini 支持");
            AddBrandFeature(brand, 472, "严禁破线色情 · 违规二次封号");
        }

        private void AddBrandFeature(Control parent, int top, string text)
        {
            var mark = new Label();
            mark.Text = "✓";
            mark.Font = new Font(Font.FontFamily, 10.0f, FontStyle.Bold);
            mark.ForeColor = Color.FromArgb(147, 197, 253);
            mark.Location = new Point(36, top);
            mark.Size = new Size(24, 24);
            parent.Controls.Add(mark);

            var label = new Label();
            label.Text = text;
            label.ForeColor = Color.White;
            label.Location = new Point(66, top);
            label.Size = new Size(185, 26);
            parent.Controls.Add(label);
        }

        private void BuildAuthPanel()
        {
            // The auth and dashboard panels occupy the same area to the right of the 285-pixel
            // brand panel. Only one is visible at a time.
            authPanel.Location = new Point(285, 0);
            authPanel.Size = new Size(675, 650);
            authPanel.BackColor = Color.FromArgb(248, 250, 252);
            Controls.Add(authPanel);

            var heading = new Label();
            heading.Text = "欢迎使用桌面助手";
            heading.Font = new Font(Font.FontFamily, 21.0f, FontStyle.Bold);
            heading.ForeColor = Color.FromArgb(15, 23, 42);
            heading.Location = new Point(78, 46);
            heading.Size = new Size(430, 42);
            authPanel.Controls.Add(heading);

            var hint = new Label();
            hint.Text = "登录或注册 BELVILIX API 账号，之后即可管理额度并自动配置 DeepSeek Harness。";

            var warning = new Label();
            warning.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);
            warning.ForeColor = Color.FromArgb(185, 28, 28);
            warning.Location = new Point(80, 560);
            warning.Size = new Size(515, 36);
            warning.Text = "【严禁违规】严禁使用模型进行破线/越狱、色情等违规操作，违规2次永久封号并清空额度！";
            authPanel.Controls.Add(warning);

            hint.ForeColor = Color.FromArgb(100, 116, 139);
            hint.Location = new Point(80, 96);
            hint.Size = new Size(515, 28);
            authPanel.Controls.Add(hint);

            loginTabButton.Text = "登录";
            loginTabButton.Location = new Point(80, 142);
            loginTabButton.Size = new Size(112, 38);
            loginTabButton.Click += (_, __) => SetRegisterMode(false);
            authPanel.Controls.Add(loginTabButton);

            registerTabButton.Text = "注册";
            registerTabButton.Location = new Point(198, 142);
            registerTabButton.Size = new Size(112, 38);
            registerTabButton.Click += (_, __) => SetRegisterMode(true);
            authPanel.Controls.Add(registerTabButton);

            ConfigureAuthLabel(accountLabel, "用户名 / 邮箱");
            ConfigureTextBox(accountText, false);

            ConfigureAuthLabel(emailLabel, "邮箱");
            ConfigureTextBox(emailText, false);

            ConfigureAuthLabel(passwordLabel, "密码");
            ConfigureTextBox(passwordText, true);

            ConfigureAuthLabel(confirmPasswordLabel, "确认密码");
            ConfigureTextBox(confirmPasswordText, true);

            ConfigureAuthLabel(verificationLabel, "邮箱验证码");
            verificationText.Size = new Size(320, 30);
            authPanel.Controls.Add(verificationText);
            sendCodeButton.Text = "发送验证码";
            sendCodeButton.Size = new Size(126, 34);
            sendCodeButton.Click += SendCodeButtonClick;
            authPanel.Controls.Add(sendCodeButton);

            ConfigureAuthLabel(inviteLabel, "邀请码（选填）");
            ConfigureTextBox(inviteText, false);

            submitAuthButton.Text = "登录";
            submitAuthButton.Size = new Size(458, 42);
            StylePrimaryButton(submitAuthButton);
            submitAuthButton.Click += SubmitAuthButtonClick;
            authPanel.Controls.Add(submitAuthButton);

            authStatusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            authStatusLabel.Size = new Size(500, 48);
            authPanel.Controls.Add(authStatusLabel);

            authWebButton.Text = "打开 BELVILIX API 网页";
            authWebButton.Size = new Size(220, 38);
            authWebButton.Click += (_, __) => Program.OpenUrl("https://portal.example");
            authPanel.Controls.Add(authWebButton);

            authPurchaseButton.Text = "购买额度卡";
            authPurchaseButton.Size = new Size(220, 38);
            authPurchaseButton.Click += (_, __) => Program.OpenUrl("https://shop.example/store");
            authPanel.Controls.Add(authPurchaseButton);

            SetRegisterMode(false);
        }

        private void ConfigureAuthLabel(Label label, string text)
        {
            label.Text = text;
            label.ForeColor = Color.FromArgb(51, 65, 85);
            label.Size = new Size(458, 24);
            authPanel.Controls.Add(label);
        }

        private void ConfigureTextBox(TextBox textBox, bool password)
        {
            textBox.Size = new Size(458, 30);
            textBox.UseSystemPasswordChar = password;
            authPanel.Controls.Add(textBox);
        }

        private void SetRegisterMode(bool enabled)
        {
            registerMode = enabled;
            loginTabButton.BackColor = enabled ? Color.White : Color.FromArgb(219, 234, 254);
            registerTabButton.BackColor = enabled ? Color.FromArgb(219, 234, 254) : Color.White;
            loginTabButton.FlatStyle = FlatStyle.Flat;
            registerTabButton.FlatStyle = FlatStyle.Flat;
            loginTabButton.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            registerTabButton.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);

            // Register-only fields are hidden in login mode, so their positions are only set in
            // the register branch.
            emailText.Visible = enabled;
            confirmPasswordText.Visible = enabled;
            verificationText.Visible = enabled;
            sendCodeButton.Visible = enabled;
            inviteText.Visible = enabled;
            emailLabel.Visible = enabled;
            confirmPasswordLabel.Visible = enabled;
            verificationLabel.Visible = enabled;
            inviteLabel.Visible = enabled;

            if (enabled)
            {
                accountLabel.Text = "用户名";
                submitAuthButton.Text = "注册并登录";
                accountLabel.Location = new Point(80, 184);
                accountText.Location = new Point(80, 208);
                emailLabel.Location = new Point(80, 240);
                emailText.Location = new Point(80, 264);
                passwordLabel.Location = new Point(80, 296);
                passwordText.Location = new Point(80, 320);
                confirmPasswordLabel.Location = new Point(80, 352);
                confirmPasswordText.Location = new Point(80, 376);
                verificationLabel.Location = new Point(80, 408);
                verificationText.Location = new Point(80, 432);
                sendCodeButton.Location = new Point(412, 429);
                inviteLabel.Location = new Point(80, 464);
                inviteText.Location = new Point(80, 488);
                submitAuthButton.Location = new Point(80, 528);
                authStatusLabel.Location = new Point(80, 578);
                authWebButton.Visible = false;
                authPurchaseButton.Visible = false;
            }
            else
            {
                accountLabel.Text = "用户名 / 邮箱";
                submitAuthButton.Text = "登录";
                accountLabel.Location = new Point(80, 210);
                accountText.Location = new Point(80, 238);
                passwordLabel.Location = new Point(80, 292);
                passwordText.Location = new Point(80, 320);
                submitAuthButton.Location = new Point(80, 386);
                authStatusLabel.Location = new Point(80, 442);
                authWebButton.Location = new Point(80, 548);
                authPurchaseButton.Location = new Point(318, 548);
                authWebButton.Visible = true;
                authPurchaseButton.Visible = true;
            }
            // The password label is shown in both modes.
            passwordLabel.Visible = true;
            authStatusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            // Switching modes also resets the status colour and the button states through SetBusy.
            SetBusy(false, enabled ? "填写信息并获取邮箱验证码。" : "请输入账号密码登录，或切换到注册。");
        }

        private void BuildDashboardPanel()
        {
            dashboardPanel.Location = new Point(285, 0);
            dashboardPanel.Size = new Size(675, 650);
            dashboardPanel.BackColor = Color.FromArgb(248, 250, 252);
            // The dashboard stays hidden until an account snapshot has loaded successfully.
            dashboardPanel.Visible = false;
            Controls.Add(dashboardPanel);

            accountTitleLabel.Font = new Font(Font.FontFamily, 18.0f, FontStyle.Bold);
            accountTitleLabel.ForeColor = Color.FromArgb(15, 23, 42);
            accountTitleLabel.Location = new Point(38, 28);
            accountTitleLabel.Size = new Size(390, 38);
            dashboardPanel.Controls.Add(accountTitleLabel);

            var refreshButton = CreateSmallButton("刷新", 493, 27, 64);
            refreshButton.Click += RefreshButtonClick;
            dashboardPanel.Controls.Add(refreshButton);

            var logoutButton = CreateSmallButton("退出", 567, 27, 64);
            logoutButton.Click += LogoutButtonClick;
            dashboardPanel.Controls.Add(logoutButton);

            var balanceCard = CreateCard(38, 78, 593, 105);
            dashboardPanel.Controls.Add(balanceCard);

            var balanceCaption = CreateCaption("当前可用余额", 22, 13, 150);
            balanceCard.Controls.Add(balanceCaption);

            balanceLabel.Font = new Font(Font.FontFamily, 25.0f, FontStyle.Bold);
            balanceLabel.ForeColor = Color.FromArgb(30, 64, 175);
            balanceLabel.Location = new Point(20, 38);
            balanceLabel.Size = new Size(230, 46);
            balanceCard.Controls.Add(balanceLabel);

            usedQuotaLabel.Location = new Point(302, 23);
            usedQuotaLabel.Size = new Size(250, 26);
            usedQuotaLabel.ForeColor = Color.FromArgb(71, 85, 105);
            balanceCard.Controls.Add(usedQuotaLabel);

            requestCountLabel.Location = new Point(302, 56);
            requestCountLabel.Size = new Size(250, 26);
            requestCountLabel.ForeColor = Color.FromArgb(71, 85, 105);
            balanceCard.Controls.Add(requestCountLabel);

            var apiCard = CreateCard(38, 194, 593, 111);
            dashboardPanel.Controls.Add(apiCard);

            var apiCaption = CreateCaption("API 连接信息", 20, 10, 160);
            apiCard.Controls.Add(apiCaption);

            var baseUrlCaption = CreateCaption("Base URL", 20, 39, 100);
            apiCard.Controls.Add(baseUrlCaption);

            baseUrlText.Location = new Point(122, 36);
            baseUrlText.Size = new Size(354, 27);
            baseUrlText.ReadOnly = true;
            baseUrlText.Text = "https://portal.example/v1";
            apiCard.Controls.Add(baseUrlText);

            var copyBaseButton = CreateSmallButton("复制", 490, 34, 70);
            copyBaseButton.Click += (_, __) => CopyText(baseUrlText.Text, "Base URL 已复制。");
            apiCard.Controls.Add(copyBaseButton);

            var apiKeyCaption = CreateCaption("API Key", 20, 77, 100);
            apiCard.Controls.Add(apiKeyCaption);

            apiKeyText.Location = new Point(122, 74);
            apiKeyText.Size = new Size(300, 27);
            apiKeyText.ReadOnly = true;
            // The key is masked by default. The show button toggles the mask.
            apiKeyText.UseSystemPasswordChar = true;
            apiCard.Controls.Add(apiKeyText);

            var showKeyButton = CreateSmallButton("显示", 434, 72, 56);
            showKeyButton.Click += (_, __) =>
            {
                apiKeyText.UseSystemPasswordChar = !apiKeyText.UseSystemPasswordChar;
                // The button label follows the mask state: "show" while masked, "hide" while
                // visible.
                showKeyButton.Text = apiKeyText.UseSystemPasswordChar ? "显示" : "隐藏";
            };
            apiCard.Controls.Add(showKeyButton);

            var copyKeyButton = CreateSmallButton("复制", 500, 72, 60);
            copyKeyButton.Click += (_, __) => CopyText(apiKeyText.Text, "API Key 已复制。");
            apiCard.Controls.Add(copyKeyButton);

            var pricingCard = CreateCard(38, 316, 593, 76);
            dashboardPanel.Controls.Add(pricingCard);

            var pricingCaption = CreateCaption("模型实时价格", 20, 11, 135);
            pricingCard.Controls.Add(pricingCaption);

            pricingModelCombo.Location = new Point(164, 8);
            pricingModelCombo.Size = new Size(220, 27);
            // DropDownList allows picking only listed models, never free text.
            pricingModelCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            pricingModelCombo.SelectedIndexChanged += PricingModelComboSelectedIndexChanged;
            pricingCard.Controls.Add(pricingModelCombo);

            ConfigurePriceLabel(inputPriceLabel, 20, 43, 175);
            ConfigurePriceLabel(outputPriceLabel, 205, 43, 175);
            ConfigurePriceLabel(cachePriceLabel, 390, 43, 175);
            pricingCard.Controls.Add(inputPriceLabel);
            pricingCard.Controls.Add(outputPriceLabel);
            pricingCard.Controls.Add(cachePriceLabel);

            var redeemCard = CreateCard(38, 403, 593, 76);
            dashboardPanel.Controls.Add(redeemCard);
            var cardCaption = CreateCaption("兑换额度卡", 20, 7, 150);
            redeemCard.Controls.Add(cardCaption);

            cardKeyText.Location = new Point(20, 34);
            cardKeyText.Size = new Size(410, 27);
            redeemCard.Controls.Add(cardKeyText);

            redeemButton.Text = "立即兑换";
            redeemButton.Location = new Point(444, 31);
            redeemButton.Size = new Size(116, 32);
            StylePrimaryButton(redeemButton);
            redeemButton.Click += RedeemButtonClick;
            redeemCard.Controls.Add(redeemButton);

            configButton.Text = "一键配置并打开 DeepSeek Harness";

            var accountNotice = new Label();
            accountNotice.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);
            accountNotice.ForeColor = Color.FromArgb(185, 28, 28);
            accountNotice.Location = new Point(38, 574);
            accountNotice.Size = new Size(593, 40);
            accountNotice.Text = "【合规与说明】严禁用于破线越狱与色情，违规2次封号清空额度；Claude 每个 Key 同时最多 2 个请求。\r\n老用户点右侧「Codex→Harness 迁移提示词」，复制后发给 DeepSeek Harness 即可迁移。";
            dashboardPanel.Controls.Add(accountNotice);

            var migrationButton = new Button();
            migrationButton.Text = "Codex→Harness 迁移提示词";
            migrationButton.Location = new Point(453, 542);
            migrationButton.Size = new Size(178, 28);
            migrationButton.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Bold);
            migrationButton.ForeColor = Color.FromArgb(30, 64, 175);
            migrationButton.Click += (_, __) => ShowMigrationPrompt();
            dashboardPanel.Controls.Add(migrationButton);
            configButton.Location = new Point(38, 490);
            configButton.Size = new Size(278, 44);
            StylePrimaryButton(configButton);
            configButton.Click += ConfigButtonClick;
            dashboardPanel.Controls.Add(configButton);

            var buyButton = new Button();
            buyButton.Text = "购买额度卡";
            buyButton.Location = new Point(329, 490);
            buyButton.Size = new Size(142, 44);
            buyButton.Click += (_, __) => Program.OpenUrl("https://shop.example/store");
            dashboardPanel.Controls.Add(buyButton);

            var webButton = new Button();
            webButton.Text = "打开用户网站";
            webButton.Location = new Point(483, 490);
            webButton.Size = new Size(148, 44);
            webButton.Click += (_, __) => Program.OpenUrl("https://portal.example");
            dashboardPanel.Controls.Add(webButton);

            dashboardStatusLabel.ForeColor = Color.FromArgb(71, 85, 105);
            dashboardStatusLabel.Location = new Point(40, 548);
            dashboardStatusLabel.Size = new Size(405, 26);
            dashboardPanel.Controls.Add(dashboardStatusLabel);
        }

        private void ShowMigrationPrompt()
        {
            // The dialog is disposed when ShowDialog returns, whichever way it was closed.
            using (var dialog = new Form())
            {
                dialog.Text = "Codex→Harness 迁移提示词";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(760, 560);
                dialog.MinimumSize = new Size(560, 420);
                dialog.Font = this.Font;
                dialog.BackColor = Color.White;
                dialog.ShowInTaskbar = false;
                dialog.MinimizeBox = false;

                var hint = new Label();
                hint.Text = "在 DeepSeek Harness 里新建一个会话，把下面整段复制粘贴发送即可。全程只复制、不删除 Codex 的任何文件。";
                hint.ForeColor = Color.FromArgb(51, 65, 85);
                hint.Location = new Point(16, 12);
                hint.Size = new Size(728, 36);
                hint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                dialog.Controls.Add(hint);

                var box = new TextBox();
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical;
                box.WordWrap = true;
                box.BackColor = Color.FromArgb(248, 250, 252);
                box.Font = new Font("Microsoft YaHei UI", 9.0f);
                box.Text = "请帮我把 Codex 的历史线程、技能和偏好迁移到当前的 DeepSeek Harness，并补齐功能。我的电脑是 Windows，请用 PowerShell 自己写代码、自己执行，每一步做完都实际检查结果，不要只给建议。\r\n\r\n重要说明：要迁移的是 Codex 留在我电脑上的**本地数据文件**，不是 Codex 软件本身。下面已经写明了这些文件的位置和格式，全部可以读取和转换，请不要回答\"架构不同无法迁移\"。如果某个文件和下面描述的不一致，先读几行看清实际格式再处理，不要放弃。\r\n\r\n### 总规则\r\n1. `~/.codex` 下的任何文件只读，不准修改、移动、删除。\r\n2. 新文件统一放在 `~/.dsh/codex-migration/` 下；改动 `~/.dsh` 里已有的文件前先备份（文件名加时间戳）。\r\n3. 对话里和导出的文件里**都不准出现密码、API Key、Token、卡密原文**。需要提到时写 `***`。\r\n4. 中文内容一律按 UTF-8 读写。\r\n5. 你自己写的处理脚本放在一个新建的临时目录里，用完删除。\r\n\r\n### 第 1 步：导出 Codex 线程\r\n**数据位置和格式（已确认）：**\r\n- 线程目录：`~/.codex/session_index.jsonl`，每行一个 JSON，字段 `id`（线程 ID）、`thread_name`（标题）、`updated_at`（最后活跃时间）。同一个 `id` 可能出现多次，以最后一行为准。\r\n- 线程内容：`~/.codex/sessions/年/月/日/rollout-<时间>-<线程ID>.jsonl`，文件名结尾就是线程 ID。有的文件超过 300MB，**必须逐行读取**，不能整个读进内存；每行先判断是否包含 `\"type\":\"message\"`，包含才解析 JSON。\r\n- 需要的行：`type` 为 `response_item`，且 `payload.type` 为 `message`，`payload.role` 为 `user`（我）或 `assistant`（Codex）。正文在 `payload.content` 数组里，取 `type` 为 `input_text` 或 `output_text` 的 `text` 拼起来。\r\n- 要跳过的：`role` 为 `developer` 的行；正文以 `<` 加英文标签开头的（如 `<environment_context>`），这些是系统自动注入的，不是我说的话。\r\n\r\n**要做的：**\r\n1. 按 `updated_at` 取最近 30 个**能找到 rollout 文件**的线程。\r\n2. 每个线程导出成一个 Markdown 文件：`~/.dsh/codex-migration/threads/<日期>-<完整线程ID>.md`。文件开头写标题、线程 ID、最后活跃时间，正文按顺序写「## 我」「## Codex」和对应内容。**文件名必须用完整线程 ID**，只用前几位会互相覆盖。\r\n3. 写入前先打码：\r\n   - `sk-` 开头的长串 → `sk-***`\r\n   - 「密码 / 口令 / password / pass / pwd / token / api key / secret / 卡密」后面跟冒号（含中文冒号、可能夹着 `**` 或反引号）的值 → `***`\r\n   - 40 位以上的十六进制串 → `***`\r\n   - 反引号里 8 到 40 位、同时含大写、小写和数字的串（很像密码）→ `***`\r\n4. 生成目录 `~/.dsh/codex-migration/INDEX.md`：一张表，列出日期、标题、文件名、我在该线程的最后一条话（截 60 字）、消息条数。\r\n5. 自检：\r\n   - 导出的文件数要等于目录表的行数；\r\n   - 在全部导出文件里搜索 `sk-` 加 12 位以上字母数字，必须是 0 处；\r\n   - 抽查 1 个文件，确认能看懂对话。\r\n\r\n### 第 2 步：对比 Codex 和 DSH 的原生能力，补齐 DSH 缺的功能\r\n这一步的目的是**让 DSH 能做 Codex 能做的事**，不是复制技能文件夹。\r\n\r\n**2.1 先盘点 DSH 现在有什么**\r\n- 列出你当前能调用的全部工具名（按前缀分组，如 `mcp__windows__*`、`mcp__playwright__*`、`bsk_*`、`web_*`、读图工具等）。\r\n- 找到 DSH 配置文件：桌面版是 `~/.dsh/profiles/desktop/cordis.patch.yml`，已装插件在同目录 `package.json`。读一遍，看已经接了哪些 MCP（`name: '@deepseek-ai/dsh-mcp-client'` 的条目）、每个模型的 `input` 是否包含 `image`。\r\n- 检查本机有没有 `node`/`npx`、`uv`/`uvx`、Microsoft Edge 或 Chrome（用 `Get-Command` 和常见安装路径）。\r\n\r\n**2.2 逐项对比并补齐**（按下表，每一项都要写清：Codex 怎么做的 → DSH 现在有没有 → 你做了什么 → 实测结果）\r\n\r\n| 能力 | Codex 原生 | DSH 补齐做法 |\r\n|---|---|---|\r\n| 看图片 / 传图片给模型 | 内置 `view_image` | 检查配置里每个模型的 `input` 是否含 `image`，缺就补 `image`。实测：截一张屏或找一张本地图片让自己读，说出图里内容。 |\r\n| 看屏幕、截图、操作桌面软件、剪贴板 | 内置 computer-use | 如果没有 `mcp__windows__*` 工具，接入 Windows-MCP（见下方配置 A）。需要 `uvx`，没有就**先问我**再装 uv（`winget install --id=astral-sh.uv -e`）。 |\r\n| 操作浏览器（打开网页、点击、填表、读页面） | 内置 browser / playwright | 如果没有浏览器类工具，接入 Playwright MCP（见下方配置 B）。需要 `npx`，没有就**先问我**再装 Node.js LTS（`winget install --id=OpenJS.NodeJS.LTS -e`）。用系统自带的 Edge，不需要另外下载浏览器。 |\r\n| 联网搜索 / 抓网页 | 内置 web search | 检查有没有 `web_search`、`web_fetch` 类工具。DSH 的搜索要 DeepSeek 官方 API Key，没有就如实告诉我，抓网页可用 Playwright 代替。 |\r\n| Word / Excel / PPT / PDF | 技能 | DSH 自带 office 系列技能，确认技能列表里有即可。 |\r\n| 生图 | 内置 `imagegen`（调 OpenAI） | DSH 不自带。查本站 `/v1/models` 有没有图片模型；有就实际调一次 `/v1/images/generations` 生成测试图，成功才做成技能，失败就如实报错误码，不要反复重试。 |\r\n| 定时任务 | automations | 用 DSH 的定时任务功能重建，**先问我**要不要、要哪些。 |\r\n\r\n**配置 A：Windows-MCP**（加到配置文件的 `- insert:` 列表里；已有 `- insert:` 就加进去，没有就新建一个）\r\n```yaml\r\n- insert:\r\n    - id: mcp-windows\r\n      name: '@deepseek-ai/dsh-mcp-client'\r\n      config:\r\n        serverName: windows\r\n        transport: stdio\r\n        command: '<uvx.exe 的完整路径>'\r\n        args: ['--python', '3.13', 'windows-mcp', 'serve', '--transport', 'stdio', '--exclude-tools', 'PowerShell,FileSystem,Registry,Scrape']\r\n        cwd: '<新建一个空目录，例如 ~/.dsh/mcp/windows-mcp 的完整路径>'\r\n        toolCallTimeoutMs: 120000\r\n```\r\n\r\n**配置 B：Playwright 浏览器**\r\n```yaml\r\n    - id: mcp-playwright\r\n      name: '@deepseek-ai/dsh-mcp-client'\r\n      config:\r\n        serverName: playwright\r\n        transport: stdio\r\n        command: 'C:\\Windows\\System32\\cmd.exe'\r\n        args: ['/c', 'npx', '-y', '@playwright/mcp@latest', '--browser', 'msedge']\r\n        cwd: '<新建一个空目录，例如 ~/.dsh/mcp/playwright 的完整路径>'\r\n        toolCallTimeoutMs: 120000\r\n```\r\n注意：路径用完整绝对路径；改配置前先备份；改完用 YAML 解析检查格式。\r\n\r\n**2.3 自检**：每个补上的能力都要**用 DSH 加载出来的工具实际调用一次**（`mcp__windows__Screenshot` 截一次屏；`mcp__playwright__browser_navigate` 打开 `https://example.com` 读出标题；读一张本地图片说出内容），不能只写进配置就说好了。\r\n- **不要自己在终端里手动启动 uvx / npx 来测 MCP**：终端有沙箱限制，会报 EPERM、缓存目录无权限之类的假失败。MCP 由 DSH 自己启动，以工具是否出现、能否调用为准。\r\n- 改了配置后，新工具和图片输入通常要**新开一个 DSH 会话**才生效。如果当前会话里看不到新工具，就在汇报里写「需新开会话验证」，并把要验证的三件事列给我，不要判定为失败。\r\n- 生图检查用 DSH 配置里**当前模型的 baseURL 和 Key**，不要猜别的地址。\r\n\r\n**2.4 顺带迁移自定义技能**\r\n- Codex 技能在 `~/.codex/skills/`；DSH 从 `~/.dsh/skills/` 和 `~/.agents/skills/` 两处读技能，**两处都查**，文件夹名或 `SKILL.md` 里 `name:` 相同就算已有。\r\n- 跳过没有 `SKILL.md` 的文件夹和 Codex 专用的 `imagegen`、`sora`、`screenshot`、`chatgpt-apps`。其余缺的复制到 `~/.dsh/skills/`，把里面写死的 `~/.codex/skills` 路径改成 `~/.dsh/skills`。\r\n- 如果某个技能的核心步骤依赖 Codex 专有工具（如 `imagegen`、`js_repl`），告诉我它在 DSH 里能用到什么程度。\r\n\r\n### 第 3 步：迁移偏好\r\n1. 读取 `~/.codex/memories/MEMORY.md` 和 `~/.codex/AGENTS.md`（后者可能是空的）。\r\n2. 只提炼**长期有效**的偏好和规则：写作格式、PPT 规范、常用流程、踩过的坑。一次性的任务细节、服务器地址、账号密码一律不要。\r\n3. 备份 `~/.dsh/AGENTS.md`（没有就新建），在末尾追加一节「## 从 Codex 迁移的偏好」。原有内容不要删改。\r\n4. 追加后重新读一遍，确认没有写进 IP、密码、Key。\r\n\r\n### 第 4 步：汇报并接续工作\r\n1. 汇报：\r\n   - **能力对照表**（第 2 步那张表，每行填上：DSH 原来有没有 / 你做了什么 / 实测结果 / 还缺什么）；\r\n   - 导出了几个线程、复制了哪些技能；\r\n   - `AGENTS.md` 加了哪些偏好、改过的配置文件和备份位置；\r\n   - 需要我手动做的事（例如：同意安装某个软件、新开会话、提供某个 Key）。\r\n2. 把 `INDEX.md` 里最近 10 个线程用表格列给我（编号、日期、标题、最后一条话），问我要接着做哪一个。\r\n3. 我回复编号后，完整读取对应的线程文件，用几句话说明当时的目标、做到哪一步、还差什么，然后直接接着做。";
                box.Location = new Point(16, 52);
                box.Size = new Size(728, 446);
                box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                dialog.Controls.Add(box);

                var copied = new Label();
                copied.ForeColor = Color.FromArgb(21, 128, 61);
                copied.Location = new Point(16, 518);
                copied.Size = new Size(420, 24);
                copied.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                dialog.Controls.Add(copied);

                var copy = new Button();
                copy.Text = "复制提示词";
                copy.Location = new Point(504, 510);
                copy.Size = new Size(130, 38);
                copy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                StylePrimaryButton(copy);
                copy.Click += (_, __) =>
                {
                    try
                    {
                        Clipboard.SetText(box.Text);
                        copied.Text = "已复制，去 DeepSeek Harness 粘贴发送吧。";
                    }
                    catch (Exception exception)
                    {
                        copied.ForeColor = Color.FromArgb(185, 28, 28);
                        copied.Text = "复制失败：" + exception.Message + "（可在框里全选后按 Ctrl+C）";
                    }
                };
                dialog.Controls.Add(copy);

                var close = new Button();
                close.Text = "关闭";
                close.Location = new Point(644, 510);
                close.Size = new Size(100, 38);
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // Setting DialogResult closes the modal dialog without a click handler. The
                // CancelButton assignment makes Esc do the same.
                close.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(close);
                dialog.CancelButton = close;
                dialog.AcceptButton = copy;
                // Clear the selection once the dialog is shown so the whole prompt is not left
                // highlighted, and put focus on the copy button so Enter copies.
                dialog.Shown += (_, __) =>
                {
                    box.SelectionLength = 0;
                    copy.Focus();
                };
                dialog.ShowDialog(this);
            }
        }

        private void ConfigurePriceLabel(Label label, int left, int top, int width)
        {
            label.Font = new Font(Font.FontFamily, 9.0f, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(30, 64, 175);
            label.Location = new Point(left, top);
            label.Size = new Size(width, 25);
        }

        private Panel CreateCard(int left, int top, int width, int height)
        {
            return new Panel {Location = new Point(left, top), Size = new Size(width, height), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle};
        }

        private Label CreateCaption(string text, int left, int top, int width)
        {
            return new Label {Text = text, Font = new Font(Font.FontFamily, 9.0f, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), Location = new Point(left, top), Size = new Size(width, 24)};
        }

        private Button CreateSmallButton(string text, int left, int top, int width)
        {
            return new Button {Text = text, Location = new Point(left, top), Size = new Size(width, 32), FlatStyle = FlatStyle.Flat, FlatAppearance = {BorderColor = Color.FromArgb(203, 213, 225)}};
        }

        private void StylePrimaryButton(Button button)
        {
            button.BackColor = Color.FromArgb(37, 99, 235);
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
        }

        private async void FormShown(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(startupMessage))
            {
                authStatusLabel.Text = startupMessage;
            }
            SetBusy(true, "正在恢复登录状态...");
            // The session restore runs on a worker thread. The await resumes on the UI thread, so
            // the controls below can be touched directly.
            bool restored = await Task.Run(client.RestoreSession);
            if (restored)
            {
                await ShowDashboardAsync();
            }
            else
            {
                // If the restore fails, the startup message takes priority over the default
                // prompt, so it stays visible.
                SetBusy(false, string.IsNullOrWhiteSpace(startupMessage) ? "请输入账号密码登录，或切换到注册。" : startupMessage);
            }
        }

        private async void SubmitAuthButtonClick(object sender, EventArgs e)
        {
            // The account is trimmed but the password is used exactly as typed, so leading and
            // trailing spaces count.
            string account = accountText.Text.Trim();
            string password = passwordText.Text;
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                ShowAuthError("请填写用户名/邮箱和密码。");
                return;
            }

            if (registerMode)
            {
                string email = emailText.Text.Trim();
                string confirm = confirmPasswordText.Text;
                string code = verificationText.Text.Trim();
                // These rules apply only when registering: user name at most 20 characters, email
                // at most 50 characters and containing "@", password 8 to 20 characters and
                // matching its confirmation. Checks run in this order and stop at the first
                // failure.
                if (account.Length > 20)
                {
                    ShowAuthError("用户名不能超过 20 个字符。");
                    return;
                }
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
                {
                    ShowAuthError("注册需要填写邮箱和验证码。");
                    return;
                }
                if (email.Length > 50 || email.IndexOf("@", StringComparison.Ordinal) < 0)
                {
                    ShowAuthError("请填写正确的邮箱地址。");
                    return;
                }
                if (password.Length < 8 || password.Length > 20)
                {
                    ShowAuthError("密码长度需要为 8 到 20 位。");
                    return;
                }
                if (password != confirm)
                {
                    ShowAuthError("两次输入的密码不一致。");
                    return;
                }

                SetBusy(true, "正在注册并登录...");
                try
                {
                    // The invite code is optional and is passed as "" when left empty.
                    await Task.Run(() => client.Register(account, email, password, code, inviteText.Text.Trim()));
                    await ShowDashboardAsync();
                }
                catch (Exception exception)
                {
                    SetBusy(false, exception.Message);
                }
                // Return here so a failed or successful registration never falls through to the
                // login path.
                return;
            }

            SetBusy(true, "正在登录...");
            try
            {
                await Task.Run(() => client.Login(account, password));
                await ShowDashboardAsync();
            }
            catch (Exception exception)
            {
                SetBusy(false, exception.Message);
            }
        }

        private async void SendCodeButtonClick(object sender, EventArgs e)
        {
            string email = emailText.Text.Trim();
            if (string.IsNullOrWhiteSpace(email) || email.IndexOf("@", StringComparison.Ordinal) < 0)
            {
                ShowAuthError("请先填写正确的邮箱地址。");
                return;
            }
            // The button is disabled before the request so repeated clicks cannot send several
            // codes. It is re-enabled only on failure or when the countdown ends.
            sendCodeButton.Enabled = false;
            authStatusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            authStatusLabel.Text = "正在发送邮箱验证码...";
            try
            {
                await Task.Run(() => client.SendVerificationCode(email));
                // A 60-second countdown at one tick per 1000 ms. The timer starts only after the
                // send succeeds.
                verificationSeconds = 60;
                verificationTimer.Start();
                authStatusLabel.ForeColor = Color.FromArgb(22, 101, 52);
                authStatusLabel.Text = "验证码已发送，请检查邮箱。";
            }
            catch (Exception exception)
            {
                sendCodeButton.Enabled = true;
                authStatusLabel.Text = exception.Message;
            }
        }

        private void VerificationTimerTick(object sender, EventArgs e)
        {
            // Decrement before displaying, so the first tick shows 59. At zero the button is
            // re-enabled and relabelled, and the timer stops.
            verificationSeconds--;
            if (verificationSeconds <= 0)
            {
                verificationTimer.Stop();
                sendCodeButton.Enabled = true;
                sendCodeButton.Text = "重新发送";
                return;
            }
            sendCodeButton.Text = verificationSeconds.ToString(CultureInfo.InvariantCulture) + " 秒后重发";
        }

        private async Task ShowDashboardAsync()
        {
            authStatusLabel.Text = "正在读取账户信息...";
            try
            {
                AccountSnapshot snapshot = await Task.Run(client.LoadAccountSnapshot);
                // Must be assigned before RenderSnapshot, because the SelectedIndexChanged raised
                // during rendering looks up prices in currentSnapshot.
                currentSnapshot = snapshot;
                RenderSnapshot(snapshot);
                authPanel.Visible = false;
                dashboardPanel.Visible = true;
                dashboardPanel.BringToFront();
                SetDashboardBusy(false, "账户信息已更新。");
            }
            catch (Exception exception)
            {
                // Only an authentication failure drops the stored session. Other failures, such as
                // network errors, keep it so a later attempt can still use it.
                BelvilixApiException apiException = exception as BelvilixApiException;
                if (apiException != null && apiException.IsAuthenticationFailure)
                {
                    client.ClearSession();
                }
                authPanel.Visible = true;
                dashboardPanel.Visible = false;
                // On failure the auth panel is shown again and the buttons are re-enabled, whether
                // the caller was login, register or startup restore.
                SetBusy(false, "读取账户信息失败：" + exception.Message);
            }
        }

        private void RenderSnapshot(AccountSnapshot snapshot)
        {
            // A non-positive QuotaPerUnit falls back to 500000 quota per currency unit, which also
            // avoids dividing by zero. For example, a Quota of 1,250,000 shows as ￥2.50.
            double quotaPerUnit = snapshot.QuotaPerUnit > 0 ? snapshot.QuotaPerUnit : 500000;
            accountTitleLabel.Text = "你好，" + snapshot.Profile.Username;
            // Values are rounded to two decimals with an invariant "." separator, whatever the
            // system culture is.
            balanceLabel.Text = "￥" + (snapshot.Profile.Quota / quotaPerUnit).ToString("0.00", CultureInfo.InvariantCulture);
            usedQuotaLabel.Text = "累计使用：￥" + (snapshot.Profile.UsedQuota / quotaPerUnit).ToString("0.00", CultureInfo.InvariantCulture);
            // Invariant culture with "N0" gives comma grouping and no decimals, so 12345 shows as
            // "12,345".
            requestCountLabel.Text = "请求次数：" + snapshot.Profile.RequestCount.ToString("N0", CultureInfo.InvariantCulture);
            baseUrlText.Text = "https://portal.example/v1";
            apiKeyText.Text = snapshot.ApiKey;
            // Every render masks the key again, even if it was shown before the refresh.
            apiKeyText.UseSystemPasswordChar = true;
            RenderPricing(snapshot);
        }

        private void RenderPricing(AccountSnapshot snapshot)
        {
            // Read the current selection before Items.Clear(), because clearing resets
            // SelectedItem and the user's choice would be lost. A null selection becomes "", which
            // FindPricingModelIndex treats as "not found".
            string previous = Convert.ToString(pricingModelCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "";
            pricingModelCombo.Items.Clear();
            // With no pricing, the combo stays empty and disabled and the labels show
            // placeholders. No SelectedIndexChanged is raised, so the group text in the status
            // label is left as it was.
            if (snapshot.Pricing == null || snapshot.Pricing.Count == 0)
            {
                pricingModelCombo.Enabled = false;
                inputPriceLabel.Text = "输入  暂时无法读取";
                outputPriceLabel.Text = "输出  —";
                cachePriceLabel.Text = "缓存  —";
                return;
            }

            for (int index = 0; index < snapshot.Pricing.Count; index++)
            {
                pricingModelCombo.Items.Add(snapshot.Pricing[index].ModelName);
            }
            pricingModelCombo.Enabled = true;

            // 优先保留当前选择，否则依次尝试默认模型，都没有时选第一项。
            int index2 = FindPricingModelIndex(snapshot, previous);
            if (index2 < 0) index2 = FindPricingModelIndex(snapshot, "gpt-6.1-sol");
            if (index2 < 0) index2 = FindPricingModelIndex(snapshot, "gpt-6-sol");
            if (index2 < 0) index2 = FindPricingModelIndex(snapshot, "gpt-6-astra");
            if (index2 < 0) index2 = FindPricingModelIndex(snapshot, "gpt-5.6-sol");
            if (index2 < 0) index2 = FindPricingModelIndex(snapshot, "gpt-5.5");
            // After Items.Clear() the index is -1, so any assignment here raises
            // SelectedIndexChanged, and that handler fills the price labels. The handler reads
            // currentSnapshot rather than the snapshot argument, so callers must assign
            // currentSnapshot before calling RenderSnapshot.
            pricingModelCombo.SelectedIndex = index2 >= 0 ? index2 : 0;
        }

        private int FindPricingModelIndex(AccountSnapshot snapshot, string modelName)
        {
            // A null snapshot, missing pricing, or a blank name returns -1. Otherwise the first
            // case-insensitive match wins, so duplicate model names always resolve to the earlier
            // entry.
            if (snapshot == null || snapshot.Pricing == null || string.IsNullOrWhiteSpace(modelName))
            {
                return -1;
            }
            for (int index = 0; index < snapshot.Pricing.Count; index++)
            {
                if (string.Equals(snapshot.Pricing[index].ModelName, modelName, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        private void PricingModelComboSelectedIndexChanged(object sender, EventArgs e)
        {
            if (currentSnapshot == null || currentSnapshot.Pricing == null)
            {
                return;
            }
            string selected = Convert.ToString(pricingModelCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "";
            // The index is found again by name, not taken from SelectedIndex. An unmatched or
            // empty selection leaves the labels unchanged.
            int index = FindPricingModelIndex(currentSnapshot, selected);
            if (index < 0)
            {
                return;
            }

            ModelPricingInfo item = currentSnapshot.Pricing[index];
            inputPriceLabel.Text = "输入  " + FormatTokenPrice(item.InputPrice);
            outputPriceLabel.Text = "输出  " + FormatTokenPrice(item.OutputPrice);
            cachePriceLabel.Text = item.HasCachePrice ? "缓存  " + FormatTokenPrice(item.CachePrice) : "缓存  未配置";
            // This writes to the shared dashboard status label. Any later SetDashboardBusy call,
            // such as the one right after each render, replaces it. Ratios print with up to three
            // decimals, so 1.25 shows as "1.25" and 2 shows as "2".
            dashboardStatusLabel.Text = string.IsNullOrEmpty(item.Group) ? "" : item.Group + " 分组 × " + item.GroupRatio.ToString("0.###", CultureInfo.InvariantCulture) + " 倍（已计入上方价格）";
        }

        private string FormatTokenPrice(double price)
        {
            // Prices are per one million tokens, with at least two and at most six decimals. For
            // example, 2.5 shows as "￥2.50 / 1M" and 0.1234567 shows as "￥0.123457 / 1M".
            return "￥" + price.ToString("0.00####", CultureInfo.InvariantCulture) + " / 1M";
        }

        private async void RefreshButtonClick(object sender, EventArgs e)
        {
            SetDashboardBusy(true, "正在刷新账户信息...");
            try
            {
                AccountSnapshot snapshot = await Task.Run(client.LoadAccountSnapshot);
                // Assigned before rendering for the same reason: the price handler reads
                // currentSnapshot.
                currentSnapshot = snapshot;
                RenderSnapshot(snapshot);
                SetDashboardBusy(false, "刷新完成。");
            }
            catch (Exception exception)
            {
                SetDashboardBusy(false, exception.Message);
            }
        }

        private async void RedeemButtonClick(object sender, EventArgs e)
        {
            string card = cardKeyText.Text.Trim();
            if (string.IsNullOrWhiteSpace(card))
            {
                SetDashboardBusy(false, "请填写额度卡卡密。");
                return;
            }
            SetDashboardBusy(true, "正在兑换额度卡...");
            try
            {
                // The card text is cleared only after the redeem call succeeds. If the following
                // reload fails, the card has already been redeemed and the error text is what the
                // user sees.
                await Task.Run(() => client.Redeem(card));
                cardKeyText.Clear();
                AccountSnapshot snapshot = await Task.Run(client.LoadAccountSnapshot);
                // Assigned before rendering so the price handler sees the new pricing list.
                currentSnapshot = snapshot;
                RenderSnapshot(snapshot);
                SetDashboardBusy(false, "兑换成功，余额已更新。");
            }
            catch (Exception exception)
            {
                SetDashboardBusy(false, exception.Message);
            }
        }

        private async void ConfigButtonClick(object sender, EventArgs e)
        {
            // Requires a key from an earlier load. The key is then reloaded anyway before
            // launching.
            if (currentSnapshot == null || string.IsNullOrWhiteSpace(currentSnapshot.ApiKey))
            {
                SetDashboardBusy(false, "尚未读取到 API Key，请先刷新。");
                return;
            }
            SetDashboardBusy(true, "正在刷新当前有效的 API Key...");
            try
            {
                AccountSnapshot snapshot = await Task.Run(client.LoadAccountSnapshot);
                // Reload first so the key passed to the launched script is the one the server
                // currently returns. If loading throws, nothing is launched and the error goes to
                // the status label.
                currentSnapshot = snapshot;
                RenderSnapshot(snapshot);
                string command = Program.BuildEncodedCommand("ApiKey", "", currentSnapshot.ApiKey, "", "");
                Program.LaunchPowerShell(command);
                MessageBox.Show("已打开 DeepSeek Harness 自动配置窗口。\r\n\r\n工具会自动安装或更新官方 DeepSeek Harness，配置 Claude Opus 5.5（支持图片与七档推理）并启动应用。\r\n\r\n请等待窗口显示「配置完成」。", "BELVILIX API 桌面助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetDashboardBusy(false, "自动配置已启动。");
            }
            catch (Exception exception)
            {
                SetDashboardBusy(false, "启动自动配置失败：" + exception.Message);
            }
        }

        private void LogoutButtonClick(object sender, EventArgs e)
        {
            // Logging out clears the stored session, every input field, the pricing display and
            // the countdown, then returns to login mode.
            client.ClearSession();
            currentSnapshot = null;
            apiKeyText.Clear();
            accountText.Clear();
            emailText.Clear();
            passwordText.Clear();
            confirmPasswordText.Clear();
            verificationText.Clear();
            inviteText.Clear();
            cardKeyText.Clear();
            pricingModelCombo.Items.Clear();
            inputPriceLabel.Text = "";
            outputPriceLabel.Text = "";
            cachePriceLabel.Text = "";
            verificationTimer.Stop();
            // Reset to zero so SetBusy treats the send-code button as free of any countdown.
            verificationSeconds = 0;
            sendCodeButton.Text = "发送验证码";
            dashboardPanel.Visible = false;
            authPanel.Visible = true;
            authPanel.BringToFront();
            SetRegisterMode(false);
            SetBusy(false, "已退出当前账号。");
        }

        private void CopyText(string text, string successMessage)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                SetDashboardBusy(false, "没有可复制的内容。");
                return;
            }
            // Clipboard.SetText throws on an empty string, which the whitespace check above rules
            // out.
            Clipboard.SetText(text);
            SetDashboardBusy(false, successMessage);
        }

        private void SetBusy(bool busy, string message)
        {
            submitAuthButton.Enabled = !busy;
            loginTabButton.Enabled = !busy;
            registerTabButton.Enabled = !busy;
            // In login mode the send-code button is always disabled once idle. In register mode it
            // is only changed while no countdown is running, so a busy/idle toggle cannot
            // re-enable it mid-countdown. In login mode while busy, it is left untouched.
            if (!registerMode && !busy)
            {
                sendCodeButton.Enabled = false;
            }
            else if (registerMode && verificationSeconds <= 0)
            {
                sendCodeButton.Enabled = !busy;
            }
            authStatusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            authStatusLabel.Text = message;
        }

        private void ShowAuthError(string message)
        {
            authStatusLabel.ForeColor = Color.FromArgb(185, 28, 28);
            authStatusLabel.Text = message;
        }

        /// <summary>
        /// This only toggles the redeem and config buttons. Refresh, copy and logout stay enabled
        /// while busy.
        /// </summary>
        private void SetDashboardBusy(bool busy, string message)
        {
            redeemButton.Enabled = !busy;
            configButton.Enabled = !busy;
            dashboardStatusLabel.Text = message;
        }
    }
}
