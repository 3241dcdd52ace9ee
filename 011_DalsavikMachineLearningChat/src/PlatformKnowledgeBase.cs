/*
 * Answers chat messages about the platform from a fixed table of Markdown answers. Before using
 * the table, it checks for password-reset questions, direct commands on the open workflow, and
 * on-prem-only topics asked from cloud. TryAnswer lowercases the message once and runs these
 * checks in a fixed order. The first check that yields a KnowledgeAnswer ends the search, and a
 * null result means nothing fit. A group of keyword regexes also decides whether a message reads
 * as a help question or as a request to build a workflow, and help phrasing always beats build
 * vocabulary.
 */
using System.Text.RegularExpressions;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>
/// Offline platform encyclopedia: exact multi-sentence explanations for how Dalsavik works.
/// Used when no confident workflow build matched — never invents UI features.
/// </summary>
public static class PlatformKnowledgeBase
{
    /// <summary>
    /// One table row holds the phrases that select it, the Markdown answer, and follow-up questions
    /// returned with that answer. A row matches when any trigger phrase appears anywhere in the
    /// message with a space prepended, compared case-insensitively. This lets phrases hold
    /// capitals, as in "serviceNow.createIncident", or a leading space, as in " ble", which then
    /// needs a space or the start of the message just before "ble". Matching is plain substring
    /// search with no word boundaries, so a short phrase also matches inside longer words.
    /// Suggestions are returned unchanged.
    /// </summary>
    private sealed record KnowledgeEntry(
        string[] TriggerPhrases,
        string Answer,
        string[] Suggestions
    );

    /// <summary>
    /// TryAnswer scans the rows from first to last and stops at the first row with any matching
    /// phrase, so row order is part of the behavior. A phrase listed in two rows, such as "s3" (AWS
    /// row and cloud storage row) or "message broker" (Kafka row and RabbitMQ row), can only ever
    /// be answered by the earlier row. Inserting a row with a broad phrase ahead of others can take
    /// their messages. Answers are C# raw string literals: the whitespace before the closing quotes
    /// is stripped from every line, so each line must start with at least that indentation or the
    /// file will not compile.
    /// </summary>
    private static readonly KnowledgeEntry[] Entries =
    [
        // ── Scheduling ────────────────────────────────────────────────────────
        new(
            [
                "how to schedule",
                "create a schedule",
                "add a schedule",
                "schedule this workflow",
                "set a schedule",
            ],
            """
            To schedule a workflow:
            1. Open the workflow on the canvas.
            2. Click the **Activity** tab in the right panel.
            3. Select the **Schedule** sub-tab.
            4. Choose *One-Time* (runs once) or *Recurring* (cron expression).
            5. Set the date/time (One-Time) or cron expression (Recurring), timezone, and Missed-Run Policy.
            6. Click **Save Schedule**.

            The workflow must be in **Active** lifecycle state before it can execute on schedule.
            """,
            [
                "What is a cron expression?",
                "What is Missed-Run Policy?",
                "How do I make a workflow Active?",
            ]
        ),

        new(
            ["cron expression", "cron syntax", "what is cron", "cron format"],
            """
            A cron expression has 5 fields: **minute hour day-of-month month day-of-week**.

            Examples:
            • `0 * * * *` — every hour on the hour
            • `30 8 * * 1-5` — 08:30 on weekdays
            • `0 0 * * *` — midnight every day
            • `*/15 * * * *` — every 15 minutes

            Dalsavik cron triggers use Cronos: 5-field (minute…) by default, or 6-field with seconds for sub-minute polls (e.g. `*/5 * * * * *`).
            """,
            [
                "How to schedule a recurring workflow?",
                "What timezones are supported?",
            ]
        ),

        new(
            [
                "disable schedule",
                "disable a schedule",
                "pause schedule",
                "turn off schedule",
                "enable schedule",
                "turn on schedule",
                "re-enable schedule",
            ],
            """
            To enable or disable a schedule:
            1. Open the workflow → **Activity** tab → **Schedule** sub-tab.
            2. Use the **Enabled** toggle in the schedule summary card.

            When you re-enable a schedule whose next-run time has passed, the system automatically recalculates the next occurrence — so it will NOT fire immediately but at the correct future time, respecting the Missed-Run Policy.
            """,
            [
                "What is Missed-Run Policy?",
                "How to delete a schedule?",
            ]
        ),

        new(
            [
                "missed run",
                "missed-run policy",
                "missed run policy",
                "missedrunpolicy",
                "what happens if workflow misses",
                "what if server was down",
            ],
            """
            The **Missed-Run Policy** controls what happens when a scheduled run is skipped (e.g. the server was off or the schedule was disabled):

            • **Skip** — silently skip the missed run. Default and safest choice.
            • **RunImmediately** — execute once right away on restart.
            • **MarkMissed** — record a *Missed* audit entry without executing.

            The scheduler also handles crash recovery: if the server restarts mid-execution, the run is treated as missed and the policy is applied.
            """,
            [
                "How does scheduled execution work?",
                "How to view audit logs?",
            ]
        ),

        new(
            [
                "edit schedule",
                "change schedule",
                "modify schedule",
                "update schedule",
                "can i edit the schedule",
                "edit the schedule after",
            ],
            """
            You can edit a schedule at any time:
            1. Open the workflow → **Activity** tab → **Schedule** sub-tab.
            2. Modify the type (One-Time / Recurring), cron expression, timezone, or Missed-Run Policy.
            3. Click **Save Schedule** to apply the changes.

            Next-run time is recalculated immediately after saving.
            """,
            [
                "What is Missed-Run Policy?",
                "How to disable a schedule?",
            ]
        ),

        new(
            [
                "will i get notified",
                "schedule notification",
                "notified when it runs",
                "notification when workflow runs",
                "alert when scheduled",
                "run notification",
            ],
            """
            When a scheduled workflow runs, you receive real-time notifications via the **right-panel Activity feed**:

            • **WorkflowScheduledStart** — fires when the scheduled run begins.
            • **WorkflowScheduledEnd** — fires when it completes (success or failure).
            • **WorkflowScheduleMissed** — fires when a run was skipped (e.g. server was down).

            All three are also recorded permanently in the **Logs** tab (Auditor+ role).
            """,
            [
                "How to view audit logs?",
                "What is Missed-Run Policy?",
            ]
        ),

        new(
            [
                "delete schedule",
                "remove schedule",
            ],
            """
            To delete a schedule:
            1. Open the workflow → **Activity** tab → **Schedule** sub-tab.
            2. Click **Remove Schedule** and confirm.

            Deleting a schedule does not delete or change the workflow itself.
            """,
            [
                "How to create a schedule?",
                "How to disable a schedule?",
            ]
        ),

        new(
            [
                "scheduled badge",
                "clock badge",
                "🕐",
                "clock icon",
                "schedule icon",
                "how do i know if scheduled",
                "is this workflow scheduled",
            ],
            """
            Workflows with an **active (enabled) schedule** show a 🕐 badge next to their name in the workflow list (WorkflowToolbar).

            The badge disappears when the schedule is disabled or deleted.
            """,
            [
                "How to create a schedule?",
                "How to disable a schedule?",
            ]
        ),

        new(
            [
                "how does scheduled execution",
                "background execution",
                "scheduler service",
                "does it run without ui",
                "when the ui is closed",
                "app is not running",
                "app closed",
                "runs without me",
                "runs in background",
                "unattended",
                "headless run",
            ],
            """
            Scheduled workflows run in the background via **WorkflowSchedulerService**, a .NET BackgroundService that polls every 10 seconds.

            • No browser or UI session is required.
            • The backend must be running (as a service or via the desktop app).
            • Each execution is logged in the audit trail with *WorkflowScheduledStart* and *WorkflowScheduledEnd* audit entries.
            • Results and errors appear in the **Logs** tab.
            """,
            [
                "How to view audit logs?",
                "What is Missed-Run Policy?",
            ]
        ),

        // ── Lifecycle ─────────────────────────────────────────────────────────
        new(
            [
                "lifecycle state",
                "workflow state",
                "draft state",
                "active state",
                "validated",
                "approved state",
                "archived",
                "how to activate",
                "make active",
                "workflow status",
                "what is draft",
                "what is validated",
            ],
            """
            Workflows follow a **5-stage lifecycle**:

            1. **Draft** — created or AI-generated, not yet reviewed.
            2. **Validated** — schema and safety checks passed (PASUL 1-2).
            3. **Approved** — human operator approved (PASUL 3-4).
            4. **Active** — can be run manually or on a schedule.
            5. **Archived** — retired; no longer executable.

            Only **Active** workflows can be scheduled or manually executed.
            """,
            [
                "How to run a workflow?",
                "How to schedule a workflow?",
            ]
        ),

        new(
            [
                "run workflow",
                "execute workflow",
                "manual run",
                "run this workflow",
                "how to run",
                "trigger manually",
            ],
            """
            To run a workflow manually:
            1. Open the workflow on the canvas.
            2. Confirm it is in **Active** state (shown in the toolbar).
            3. Click the **▶ Run** button in the WorkflowToolbar.

            Execution status and results appear in the **Activity** tab in real time.
            """,
            [
                "How to view run results?",
                "What is the workflow lifecycle?",
            ]
        ),

        // ── Component Palette / Unused ────────────────────────────────────────
        new(
            [
                "unused section",
                "unused components",
                "unused palette",
                "move to unused",
                "hide component",
                "hide a node",
                "how to unused",
                "is it deleted",
                "is component deleted",
                "component deleted",
            ],
            """
            The **Unused** section in the component palette lets you hide components you rarely (or never) use. **Unused components are NOT deleted** — they are simply hidden.

            • **Move to Unused:** hover over any component in the palette → click ⋮ or right-click → *Move to Unused*.
            • Unused components appear in a collapsed amber section at the bottom of the palette.
            • Components in Unused are **not draggable** onto the canvas, but can be restored instantly.
            • Any existing workflow nodes that use an Unused component are **not affected**.
            • Preference is saved in browser `localStorage`.
            """,
            [
                "How to restore a component?",
                "What components are available?",
            ]
        ),

        new(
            [
                "restore component",
                "restore from unused",
                "bring back component",
                "how to restore",
                "how to unhide component",
            ],
            """
            To restore a component from the Unused section:
            1. Expand the **Unused** section at the bottom of the component palette.
            2. Find the component and click **Restore**.

            The component returns to its original section and becomes draggable again.
            """,
            [
                "How to move a component to Unused?",
                "What components are available?",
            ]
        ),

        // ── User management ───────────────────────────────────────────────────
        new(
            [
                "user roles",
                "what roles",
                "role permissions",
                "role hierarchy",
                "viewer role",
                "auditor role",
                "operator role",
                "supervisor role",
                "admin role",
                "what can operator do",
                "what can supervisor do",
                "what can admin do",
            ],
            """
            Dalsavik has 5 user roles (lowest → highest privilege):

            | Role | Can do |
            |---|---|
            | **Viewer** | Read workflows and run history |
            | **Auditor** | + View audit logs and activity logs |
            | **Operator** | + Run workflows manually, view schedules |
            | **Supervisor** | + Create/edit workflows, manage schedules and credentials |
            | **Admin** | + User management, delete users, all operations |

            The **Users** tab (Admin only) is where roles are assigned.
            """,
            [
                "How to change a user's role?",
                "How to create a user?",
            ]
        ),

        new(
            [
                "create user",
                "add user",
                "new user",
                "user management",
                "change password",
                "change role",
                "delete user",
                "user control",
            ],
            """
            User management is in the **Users** tab (Admin role required):

            • **Create user** — set username, password, role, and whether a password change is required on first login.
            • **Change role** — edit the user and select a new role.
            • **Change password** — Admin can reset any user's password; users can change their own.
            • **Delete user** — removes the user and all their sessions.

            First-time setup uses the **Setup Wizard** to create the initial Admin account.
            """,
            [
                "What are the user roles?",
                "What are recovery keys?",
            ]
        ),

        new(
            [
                "recovery key",
                "recovery keys",
                "what are recovery keys",
                "emergency recovery",
                "locked out admin",
            ],
            """
            **Recovery keys** are one-time-use codes generated during Admin account setup in the **on-premises studio**.

            • Generated only once (during the Setup Wizard).
            • Each key can be used to reset the Admin password if locked out.
            • Store them safely — they cannot be regenerated after initial setup.

            On **Dalsavik Cloud**, use **Forgot password?** on the sign-in screen instead — reset links are sent by email.

            If all recovery keys are used and the Admin password is lost on-prem, database access is required to reset the account manually.
            """,
            [
                "How do I set up the Admin account?",
                "What are user roles?",
                "Forgot password on cloud?",
            ]
        ),

        new(
            [
                "forgot password",
                "reset password",
                "password reset",
                "recover password",
                "reset my password",
                "forgot my password",
                "lost password",
            ],
            """
            **Dalsavik Cloud:** click **Forgot password?** on the sign-in screen, enter your email, and follow the link we send (valid 24 hours).

            **On-premises studio:** password reset by email is not available. Use **Locked out? Use a recovery key** with a key from the Setup Wizard.

            After resetting on cloud, all active sessions are revoked and you sign in with the new password.
            """,
            [
                "What are recovery keys?",
                "How do I change my password?",
            ]
        ),

        new(
            [
                "session",
                "stay logged in",
                "login",
                "log out",
                "token expires",
                "session expires",
                "how long am i logged in",
            ],
            """
            Sessions are managed via a **Bearer token** stored in the browser.

            • The session persists across browser refreshes (stored in `sessionStorage`).
            • Sessions expire after inactivity or manual logout.
            • Admins can revoke active sessions from the **Users** tab.

            In the **Electron desktop app**, the session is shared between Electron and the embedded backend — it does not persist across app restarts by default.
            """,
            [
                "What are user roles?",
                "How does the desktop app work?",
            ]
        ),

        new(
            [
                "approval",
                "awaiting approval",
                "approval gate",
                "arm workflow",
                "awaiting arm",
                "suspend execution",
                "confirm execution",
                "who can approve",
                "business approval",
                "designated approver",
                "assigned approver",
            ],
            """
            Dalsavik has **three approval types** (see `/wiki/approvals-explained`):

            **1. Safety gates** — `Dangerous` / `ArmedRequired` nodes pause the run. Any **Operator+** may Approve; **Supervisor+** may Arm. Not assigned to a named person.

            **2. Business approvals** — `approval.requestApproval` with an **approver** field (email/name). Only that person (or **Supervisor/Admin**) can decide in Jobs → Approvals.

            **3. Lifecycle** — Admin approves workflow before Activate.

            Studio requires login for safety and business decisions. Runtime agents pause at Dangerous steps — confirm on the built-in dashboard (port 9090): safety on `/`, business on `/approvals` (separate local inbox, not Studio Jobs).

            **v1 rule:** Studio = login + roles. Agent = safety interlock on a trusted network (pause + audit), not the same as Studio RBAC.

            **Where to look:** Studio → **Activity → Jobs → Approvals** (workflows run in Studio). Agent → dashboard (workflows run headless).

            **Export:** optional **Operator approval support** — auto-on for Dangerous/approval nodes; pre-fills LAN token for remote Approve/Arm.

            **Ingress vs approval:** Event ingress (`/api/agent/event`, MQTT) is separate from approval. Consumers keep using `X-Agent-Token`; they cannot approve Dangerous nodes. See `/wiki/runtime-event-ingress`.

            The AI assistant is never involved in approval decisions.
            """,
            [
                "What are user roles?",
                "How to view audit logs?",
                "direct connect without discovery",
            ]
        ),

        new(
            [
                "approval vs ingress",
                "ingress approval",
                "event ingress approval",
                "can mqtt approve",
                "webhook approve workflow",
                "x-agent-token approval",
                "ingress blocked approval",
                "approval suspend mqtt",
            ],
            """
            **Approval and event ingress are separate** on the runtime agent (see `/wiki/runtime-event-ingress`):

            • **Ingress** (`POST /api/agent/event`, MQTT topics) — starts workflows or resumes **Wait For Event**. Auth: `X-Agent-Token`.
            • **Approval suspend** does **not** block ingress — other runs can still start.
            • **Ingress cannot** approve/arm Dangerous nodes — use dashboard `POST /approve` / `/arm`.
            • Workflow **webhook trigger** uses a separate port (e.g. 8765), not the ingress API.

            At export, `AgentToken` and `DashboardActionToken` are pre-filled automatically.
            """,
            [
                "What is runtime export?",
                "Who can approve?",
                "runtime event ingress",
            ]
        ),

        new(
            [
                "direct connect",
                "without discovery",
                "manual ip",
                "skip discovery",
                "connect without scan",
                "modbus without discovery",
                "mqtt manual",
                "no discovery",
            ],
            """
            **Discovery is optional** — most protocols work with manual settings in the node Inspector.

            • **Modbus TCP** — set host, port, unit ID on the palette node; or Discovery (Industrial) for host + unit-ID scan.
            • **MQTT** — broker host, port, topic directly on Publish/Subscribe nodes.
            • **CAN** — interface (`can0` / `vcan0`) and frame ID on Send/Receive nodes.
            • **BACnet/IP** — device IP, UDP port 47808, object/property in the Inspector.
            • **Printer** — OS printer name in the Print node (Discovery optional).

            Use **Discovery** when you want device pickers, health monitoring, or pre-filled settings — it never blocks execution. Full guide: `/wiki/direct-connect-vs-discovery`.
            """,
            [
                "discovery panel",
                "discover devices",
                "What connectors are available?",
            ]
        ),

        // ── Audit logs ────────────────────────────────────────────────────────
        new(
            [
                "audit log",
                "audit trail",
                "what is logged",
                "view logs",
                "structured logs",
                "activity log",
                "logs tab",
            ],
            """
            Dalsavik records all significant actions in the **audit trail**:

            • Workflow lifecycle transitions (Draft → Active → Archived)
            • Scheduled execution start and end (*WorkflowScheduledStart/End*)
            • Missed scheduled runs (*WorkflowScheduleMissed*)
            • Schedule created/updated/enabled/disabled/deleted
            • User logins, role changes, approvals

            Access: **Logs** tab (Auditor+ role required).
            The log tab provides structured filtering.
            """,
            [
                "How to schedule a workflow?",
                "What are user roles?",
            ]
        ),

        // ── Desktop App ───────────────────────────────────────────────────────
        new(
            [
                "electron app",
                "desktop app",
                "desktop application",
                "native app",
                "how does the app run",
                "standalone app",
                "offline",
            ],
            """
            Dalsavik ships as an **Electron desktop application**:

            • The installer is **self-contained** — includes the .NET 8 runtime (no pre-install needed).
            • On launch, Electron starts the .NET backend automatically on port 5010.
            • The frontend (React) is served directly from the backend (`wwwroot/`).
            • All data (SQLite database) is stored in the OS user-data folder.
            • Runs fully offline — no internet connection required for core operations.
            """,
            [
                "Where is the database stored?",
                "How is the installer built?",
            ]
        ),

        new(
            [
                "installer",
                "build installer",
                "how is installer built",
                "packaging",
                "electron-builder",
                "dotnet publish",
                "self-contained",
            ],
            """
            The installer is built automatically:

            **From the command line:**
            ```
            cd electron
            npm run dist:win   # Windows .exe (NSIS)
            npm run dist:linux # Linux AppImage
            npm run dist:mac   # macOS DMG
            ```

            **Automatically after `dotnet publish`:**
            The `.csproj` contains an `AfterTargets="Publish"` MSBuild target that triggers `post-publish.mjs` automatically — no separate packaging step needed.

            The installer bundles: Electron + React frontend + .NET 8 self-contained backend.
            """,
            [
                "How does the desktop app work?",
                "Where is the database stored?",
            ]
        ),

        new(
            [
                "where is database",
                "database location",
                "sqlite",
                "dalsavik.db",
                "where is data stored",
                "db path",
            ],
            """
            Dalsavik uses a **SQLite database** (`dalsavik.db`):

            • **Desktop app:** stored in the OS user-data folder (`%AppData%\Dalsavik\dalsavik.db` on Windows).
            • **Development / server:** defaults to the working directory; override with `Sqlite:Path` in `appsettings.json` or the `Sqlite__Path` environment variable.
            """,
            [
                "How does the desktop app work?",
            ]
        ),

        // ── Device Simulator ──────────────────────────────────────────────────
        new(
            [
                "device simulator",
                "simulate device",
                "test device",
                "fake sensor",
                "device simulation",
                "simulated device",
            ],
            """
            Dalsavik includes a **DeviceSimulator** project for testing without physical hardware:

            • Simulates various protocols: MQTT, Zigbee, serial, and more.
            • Located in `DeviceSimulator/` in the repository root.
            • Start it independently (`dotnet run` in `DeviceSimulator.App`).
            • Simulated devices appear in the **Discovery** panel and work with real workflow connectors.
            """,
            [
                "What connectors are available?",
                "How to discover devices?",
            ]
        ),

        // ── Discovery Panel ───────────────────────────────────────────────────
        new(
            [
                "discovery panel",
                "discover devices",
                "device discovery",
                "find devices",
                "detect devices",
            ],
            """
            The **Discovery** panel (Discover tab) scans for nearby devices — **optional**; you can also connect manually.

            • Supports: HTTP, MQTT, Zigbee, Matter, BLE, CoAP, Z-Wave, Modbus TCP (host + unit-ID probe), BACnet, CAN, serial, printers.
            • **Modbus TCP:** subnet/host scan with optional unit-ID probe; devices get profile `modbus_plc` / `modbus_gateway`, firmware adapter `modbus_tcp` → **Add to Workflow** creates `modbusTcp.request` nodes. Heartbeat uses FC3 reachability.
            • Click **Scan** to start a discovery probe; accept devices to pre-fill Inspector settings.
            • **Direct connect:** add palette nodes and type IP, topic, or address without scanning.

            Guides: `/wiki/discovery` and `/wiki/direct-connect-vs-discovery`.
            """,
            [
                "direct connect without discovery",
                "What is Modbus TCP?",
                "What connectors are available?",
            ]
        ),

        // ── Available Connectors ──────────────────────────────────────────────
        new(
            [
                "what connectors",
                "available connectors",
                "what components",
                "connector list",
                "what nodes",
                "node types",
            ],
            """
            Available workflow connectors (component palette):

            **I/O:** File System (read/write), SFTP (read/write), HTTP Request, Serial Bus (RS232/RS485, on-prem), Modbus TCP (PLC registers/coils + slave discovery/test, on-prem), Barcode Scanner (read, parse, trigger), Command Line (execute shell commands)
            **Messaging:** MQTT Publish/Subscribe, Webhook, IoT Hub
            **Protocols:** Zigbee, Z-Wave, Matter, CoAP, BLE, mDNS, SSDP, Tuya, Modbus TCP, RS232, RS485
            **Cloud:** Send Email, Save Google Doc
            **Smart Home:** Weather API, Print Document
            **Logic:** Condition, Switch (Multiplexor), Transform, Threshold Alert, Delay, Counter, Math, JSON Composer, Value Mapper, Read Variable, Write Variable (persistent global/workflow store)
            **Flow Control:** Retry, Debounce, Batch Accumulator, Loop While, Aggregator, Deduplicator, Parallel Split/Join
            **Notifications:** SMS Alert, Push Notification, Scene Controller, Sound Alert, Data Logger, Notification
            **Observability:** Log to File, Timestamp Enricher, Dashboard Widget, Device State Cache, Heartbeat Monitor, Energy Calculator, Grafana (annotations, metrics, snapshots, dashboards, query)
            **Database:** Execute Query/Command, Call Procedure, Test Connection (PostgreSQL, SQL Server, MySQL)
            **Spreadsheet:** Read/Write Excel & CSV, Append Row, Query
            **Team Messaging:** Slack, Microsoft Teams, Discord (send/rich message, channel history, create channel)
            **Slack:** Post Slack Message (`slack.postMessage`) via Incoming Webhook
            **Salesforce:** Create Lead, Create Case, Update Record (`salesforce.*`)
            **ServiceNow:** Create Incident, Update Incident, Change Request, Work Notes (`serviceNow.*`)
            **CAN Bus:** Send/Receive frames, Message Received trigger, Encode/Decode, Discovery (`canBus.*`) — on-prem SocketCAN/simulation
            **HubSpot:** Create Contact, Create Deal, Update Contact (`hubspot.*`)
            **Stripe:** Create Payment Intent, Create Customer, Refund Payment, Webhook Event (`stripe.*`)
            **AWS:** S3 Put Object, SNS Publish, SQS Send Message, Lambda Invoke (`aws.*`) — cloud-compatible
            **Redis:** GET, SET, DELETE, PUBLISH (`redis.*`) — key-value cache and Pub/Sub messaging
            **Unit Converter:** Temperature, Pressure, Weight, Length, Volume, Custom Formula (`unit.*`)
            **WebSocket Client:** WS Send Message, WS Fetch Messages (`wsClient.*`)
            **PDF:** Generate PDF, Fill Template, Merge, Convert to PDF
            **Calendar:** Create/Get/Update/Delete Events (Microsoft 365, Google Calendar)
            **Forms:** Create Form, Get Submissions, Form Status
            **Approvals:** Request/Check/Escalate Approval
            **Cloud Storage:** Upload/Download/List/Delete Files (local, S3, Azure, GCS)
            **Task Manager:** Create/Update/Get/List Tasks
            **E-Commerce:** WordPress CMS, Shopify, WooCommerce, Magento, PrestaShop, OpenCart, Product Catalog
            **Hospitality:** Smart Lock, Thermostat, Energy Meter, Booking Integration, Sensors
            **Security:** Network Scan, Vulnerability Check, Score, Report
            **AI:** Vision OCR, Speech STT/TTS (on-prem), AI Analysis, MCP Tools, MCP Tool, MCP Resource, LLM Call, AI Agent

            Custom connectors can be added via the **plugin system** (drop a DLL into `plugins/custom/`).
            Use the search bar at the top of the palette to find components quickly.
            """,
            [
                "How to create a workflow?",
                "What is the Unused section?",
                "What templates are available?",
            ]
        ),

        // ── Switch (Multiplexor) ──────────────────────────────────────────────
        new(
            [
                "switch condition",
                "multiplexor",
                "switch node",
                "how many branches",
                "multiple branches",
                "what happens if nothing matches",
                "does order of cases matter",
                "case order",
                "default branch",
                "routing node",
                "conditional routing",
                "switch vs condition",
                "how does switch work",
            ],
            """
            The **Switch Condition** (Multiplexor) routes execution to **exactly one branch**:

            • Cases are evaluated **in order** — the first matching case wins.
            • Once a case matches, all remaining cases are **skipped** (not evaluated).
            • All non-selected branches are **blocked** — their downstream steps do not execute.
            • The selected branch receives the original input data unchanged.

            **If no case matches:**
            • If a **Default** branch is configured → it executes.
            • If no Default is configured → **all branches are blocked** (nothing executes).

            **Supported operators:** == != > >= < <= Contains StartsWith EndsWith isTrue isFalse

            **versus the plain Condition node:** Condition blocks/unblocks the *entire downstream path*. Switch routes to *one of N named branches*.
            """,
            [
                "How does the plain Condition work?",
                "How to add a Switch node?",
                "What connectors are available?",
            ]
        ),

        new(
            [
                "how do i start",
                "getting started",
                "first time",
                "create my first",
                "where to begin",
                "new user",
                "never used",
                "how to create a workflow",
                "how do i use",
                "where do i start",
                "beginner",
                "how do i build",
            ],
            """
            **Creating a workflow — step by step:**

            1. **Start from scratch** — drag nodes from the Component Palette (left panel) onto the canvas. Or **start from a template** — click the Templates tab and load a ready-made workflow.
            2. **Connect nodes** — hover a node's right edge until ⊕ appears, then drag to the next node.
            3. **Configure** — click any node to open its settings in the Inspector (right panel). Fields marked with a key icon store credentials securely.
            4. **Save** — click Save in the toolbar (Ctrl+S).
            5. **Lifecycle** — Validate → Approve → Activate. Only Active workflows can run.
            6. **Dry Run** — test your workflow safely without real side effects (click ▶ → Dry Run).
            7. **Run** — click ▶ Run for real execution. Results appear in the Activity tab.

            **Useful tips:**
            • Use **Ctrl+C / Ctrl+V** to copy/paste nodes (works across workflows).
            • **Schedule** recurring runs via the Activity → Schedule tab (cron or one-time).
            • **Export as Runtime** (toolbar ··· menu) packages your Active workflow as a standalone service for Windows/Linux/macOS.
            • Type what you want to automate here and I'll generate the workflow for you.
            """,
            [
                "What components are available?",
                "What templates are available?",
                "How does Dry Run work?",
                "How to export a workflow?",
            ]
        ),

        new(
            [
                "canvas",
                "how to connect",
                "connect nodes",
                "draw edge",
                "link nodes",
                "how to add node",
                "drag node",
                "drop component",
                "canvas controls",
                "zoom",
                "pan canvas",
                "fit view",
                "keyboard shortcut",
            ],
            """
            **Canvas basics:**

            • **Add a node** — drag a component from the left palette onto the canvas.
            • **Connect nodes** — hover a node's right edge until ⊕ appears, then drag to the next node.
            • **Configure** — click any node to open its settings in the **Inspector** panel.
            • **Delete node** — select it and press **Delete** or **Backspace**.
            • **Zoom** — mouse wheel or trackpad pinch.
            • **Pan** — click and drag the canvas background.
            • **Fit view** — press `Ctrl+Shift+F`.
            • **Copy/Paste node** — `Ctrl+C` / `Ctrl+V`, or use the Copy button in the Inspector header.
            • **JSON view** — click the `{ }` button in the toolbar to edit the raw workflow JSON.
            """,
            [
                "What components are available?",
                "How do I configure a node?",
            ]
        ),

        new(
            [
                "export workflow",
                "how to export",
                "deploy workflow",
                "create runtime",
                "download package",
                "bundle workflow",
                "package workflow",
                "runtime package",
                "export runtime",
                "deploy runtime",
                "standalone",
                "run without ui",
                "run as service",
                "install as service",
            ],
            """
            To export a workflow as a standalone runtime:

            1. The workflow must be in **Active** lifecycle state.
            2. Toolbar **···** menu → **Export Runtime** (or canvas → **Export as Runtime**).
            3. Choose **Package contents** (single workflow or bundle up to 10) and **Target OS**.
            4. Set **Runtime dashboard port** (default 9090) and **Agent monitoring** (on-prem Studio **Agents** tab or **Dalsavik Cloud**).
            5. Optional: **External events** — HTTP/MQTT/file ingress routes for external consumers.
            6. Download the ZIP — self-contained `Dalsavik.Runtime` (includes .NET).

            **Install:** `install\Setup.bat` (Windows) or `sudo bash install/install.sh` (Linux/macOS).

            **External consumer sample:** [RuntimeIngressConsumer](https://github.com/dalsavik-dev/custom-component/tree/main/RuntimeIngressConsumer) — HTTP, MQTT, file watch.

            Wiki: `/wiki/runtime-export`, `/wiki/runtime-monitoring`, `/wiki/runtime-event-ingress`, `/wiki/share-workflow-qr`.
            """,
            [
                "How to activate a workflow?",
                "What triggers are supported?",
                "What is a runtime?",
            ]
        ),

        new(
            [
                "dry run",
                "dry-run",
                "dryrun",
                "test workflow safely",
                "simulate workflow",
                "test without side effects",
                "safe test",
                "what is dry run",
                "how does dry run work",
            ],
            """
            **Dry Run** executes your workflow without any real-world side effects:

            • No HTTP calls, MQTT messages, emails, file writes, or device commands are sent.
            • All control-flow logic (conditions, switches, transforms, thresholds) works normally — the workflow graph is routed exactly as in a real run.
            • Each simulated node returns realistic output with `__dryRun: true` so you can verify the pipeline.
            • Safety gates (approval, arm, device health) remain active.

            **How to use:**
            • In the API: click **▶** → **Dry Run** (or send `{ "dryRun": true }` to `POST /api/workflows/{id}/run`).
            • In the exported Runtime: set `Runtime__ExecutionMode=DryRun` environment variable or `--Runtime:ExecutionMode DryRun` CLI flag.

            Dry Run results appear in Run History tagged as `[DRY-RUN]`.

            Full reference: `/wiki/dry-run`.
            """,
            [
                "How to run a workflow?",
                "How to export a workflow?",
                "What is the workflow lifecycle?",
            ]
        ),

        new(
            [
                "template",
                "workflow template",
                "premade workflow",
                "example workflow",
                "start from template",
                "use template",
                "load template",
                "available templates",
                "show templates",
                "show me a template",
                "use a template",
            ],
            """
            Dalsavik includes **200+ built-in workflow templates** across multiple domains.

            **Ask the Assistant to find templates** — e.g. "Find invoice approval template" — then click **Load** on a card. Matches come from the live template library (on-prem shows all; cloud shows cloud-ready only).

            **IoT & Automation:** HTTP→MQTT Bridge, Sensor Threshold Alert, ZigBee Automation, Matter Device Discovery, Serial Logger, Modbus TCP PLC Poll, BLE Scan, Staged Delay
            **Testing (no hardware):** Connectivity Health Check, Pipeline Self-Test, Switch Branch Coverage, File Roundtrip, Weather Gate, Webhook Echo
            **Business:** Customer Data Sync, Daily Reports, CSV Import, ETL Pipeline, Multi-Platform Alerts, Meeting Scheduler, Calendar Event with Approval
            **Documents:** Invoice PDF, Contract Generator, Feedback Survey Report, Meeting Agenda PDF, **Invoice Inbox — File Watch (#227)**, **Invoice Inbox — Email IMAP (#233)**
            **Operational (228–234):** Resilient Webhook + DLQ, Weekly Email Digest, File Inbox Process & Archive, Expense Receipt OCR, DLQ Replay Guide, Endpoint Monitor SMS Alert
            **Hospitality:** Auto Check-In/Out, No-Show Detection, Energy Anomaly, Water Leak Emergency, Stay Report
            **E-Commerce:** Product Launch, Price Update, Order Monitor, Content Publisher, Inventory Sync
            **Approvals & Tasks:** Purchase Approval (poll + branch), Approval with Escalation, Calendar Event with Approval, Pending Approvals Digest (#235), Webhook Decide (#236), Request Poll & Branch (#237), Teams Notification (#238), Manager Inbox (#239)
            **DevOps & Support (240–246):** Email → Jira (#240), Invoice → Approve → ERP (#241), Leave Request (#242), Support AI Route (#243), Deployment Report (#244), Email → Azure DevOps (#245), P1 Incident Escalation (#246). **HR:** Employee Onboarding (#98) waits for IT approval then invites Azure AD.

            **How to use a template:**
            1. Click the **Templates** tab in the left panel.
            2. Browse or search, then click a template to preview.
            3. Click **Load Template** to apply it to the canvas.
            4. Configure the nodes (device IDs, URLs, credentials).
            5. Save → Validate → Approve → Activate → Run.

            Templates marked **[TEST]** work without physical hardware — great for learning.
            """,
            [
                "How does the lifecycle work?",
                "What components are available?",
                "How to configure a node?",
            ]
        ),

        new(
            [
                "business use case",
                "business use cases",
                "use cases",
                "cazuri de utilizare",
                "scenarii business",
                "invoice approval",
                "document approval",
                "devops automation",
                "hr automation",
                "support automation",
                "finance automation",
                "what can i automate",
                "exemple business",
                "procesare facturi",
                "onboarding angajati",
            ],
            """
            **Business use cases** map directly to built-in templates (200+). Quick reference:

            **Approvals & documents:** #74 Purchase Approval · #77 Auto-Escalation · #92 Document Approval · #227/#233 Invoice Inbox · #241 Invoice→ERP
            **Notifications:** #65 Multi-Platform Alert (Slack+Teams+Discord) · #238 Teams Approval · #234 SMS Endpoint Monitor
            **DevOps:** #240 Email→Jira · #245 Email→Azure DevOps · #244 Deployment Report · #246 P1 Incident Escalation
            **Finance:** #44 Invoice OCR · #231 Expense Receipt AI · #66 ETL Pipeline
            **HR:** #242 Leave Request · #98 Employee Onboarding (Azure AD invite after IT approval)
            **Support:** #243 Support Ticket AI Route · #193/#194 SLA timers · #223 ServiceNow Incident
            **On-prem IoT:** #5 ZigBee automation · #217 Matter Discovery · #225/#226 CAN Bus · #128 Modbus→InfluxDB · #188 GPIO→Slack

            Blog guide: `/blog/business-use-cases-and-templates` — full matrix by role and department.

            Say **"Find invoice approval template"** then click **Load** on a card to start from a premade workflow.
            """,
            [
                "What templates are available?",
                "What components are available?",
                "How to export a workflow?",
            ]
        ),

        new(
            [
                "what is condition",
                "condition node",
                "how does condition work",
                "condition component",
                "if else",
                "if-else node",
                "branch node",
                "conditional step",
            ],
            """
            The **Condition** node branches execution based on a single true/false test:

            • **fieldPath** — the input field to evaluate (e.g. `temperature`, `ok`, `weather.isRaining`).
            • **operator** — `==` `!=` `>` `>=` `<` `<=` `contains` `startsWith` `endsWith` `isTrue` `isFalse`.
            • **compareValue** — hidden when operator is `isTrue` or `isFalse`.

            **Outcomes:**
            • Condition **true** → downstream nodes execute.
            • Condition **false** → all downstream nodes are **Blocked** (skipped).

            Use **Switch Condition** when you need to route to one of multiple named branches.
            """,
            [
                "What is Switch Condition?",
                "How to set fieldPath?",
                "What is Threshold Alert?",
            ]
        ),

        new(
            [
                "what is transform",
                "transform node",
                "how to transform data",
                "data transform",
                "data mapping",
                "map fields",
                "template transform",
                "merge transform",
                "transform component",
            ],
            """
            The **Transform** node reshapes data as it flows through the pipeline:

            **Modes:**
            • **`fieldPath`** — extracts a single field (e.g. `body.temperature`).
            • **`template`** — builds a new JSON object with `{{fieldName}}` placeholders.
            • **`merge`** — merges the current input with a static JSON object.

            The output of Transform becomes the input for the next downstream node.
            """,
            [
                "What is fieldPath?",
                "How to connect nodes?",
                "What is Condition?",
            ]
        ),

        new(
            [
                "what is delay",
                "delay node",
                "pause workflow",
                "wait step",
                "add delay",
                "how to wait",
                "sleep step",
                "delay component",
            ],
            """
            The **Delay** node pauses workflow execution for a set duration.

            • **durationMs** — wait time in milliseconds (e.g. `5000` = 5 seconds).
            • In **Dry-Run mode** the delay is skipped entirely (returns immediately).
            • Useful for warm-up sequences, staged device commands, or rate limiting.
            """,
            [
                "What is Dry-Run?",
                "What is Rate Guard?",
                "What components are available?",
            ]
        ),

        new(
            [
                "what is notification",
                "notification node",
                "send notification",
                "notification component",
                "how to notify",
                "alert notification",
            ],
            """
            The **Notification** node emits a real-time event visible in the **Activity** panel.

            • **message** — text to display (supports `{{fieldPath}}` placeholders).
            • **level** — `info`, `warning`, or `error`.

            Notifications appear in the right-panel **Activity** feed during execution.
            They do **not** send emails or external messages — use **Cloud: Send Email** for that.
            """,
            [
                "How to send an email?",
                "What is the Cloud connector?",
                "What is Data Logger?",
            ]
        ),

        new(
            [
                "what is data logger",
                "data logger node",
                "how to log",
                "log data",
                "logging node",
                "save log",
                "write log",
                "data logger component",
            ],
            """
            The **Data Logger** node appends data to a local file at each execution:

            • **filePath** — path to the log file (e.g. `./logs/sensor.jsonl`).
            • **format** — `jsonl` (one JSON object per line), `csv`, or `text`.
            • Each run appends a new entry — the file is never overwritten.
            • In **Dry-Run mode**, writing is suppressed (file is not modified).
            """,
            [
                "What is Dry-Run?",
                "What is Transform?",
                "What is Threshold Alert?",
            ]
        ),

        new(
            [
                "rate guard",
                "what is rate guard",
                "cooldown",
                "debounce",
                "rate limit",
                "throttle",
                "minimum interval",
                "rate guard node",
            ],
            """
            The **Rate Guard** node prevents a workflow branch from firing too frequently:

            • **cooldownMs** — minimum milliseconds between executions (e.g. `60000` = 1-minute cooldown).
            • If a run fires within the cooldown window, the step is **Blocked** (downstream skipped).
            • State is **in-memory** — resets when the server restarts.
            • Useful for preventing notification floods or device command storms.
            """,
            [
                "What is Condition?",
                "What is Threshold Alert?",
                "What components are available?",
            ]
        ),

        new(
            [
                "threshold alert",
                "what is threshold",
                "how does threshold work",
                "alert on value",
                "value exceeded",
                "trigger on threshold",
                "threshold node",
            ],
            """
            The **Threshold Alert** node monitors a numeric value and blocks execution when it's within limits:

            • **fieldPath** — the field to check (e.g. `temperature`).
            • **operator** — `>` `>=` `<` `<=`.
            • **threshold** — the numeric limit to compare against.

            **Outcomes:**
            • Condition met → execution continues downstream.
            • Within limits → **Blocked** (downstream skipped).

            Similar to the Condition node but designed for numeric threshold checks.
            """,
            [
                "What is Condition?",
                "What is Rate Guard?",
                "How to set fieldPath?",
            ]
        ),

        new(
            [
                "sub workflow",
                "subworkflow",
                "nested workflow",
                "child workflow",
                "call another workflow",
                "workflow inside workflow",
                "sub-workflow",
            ],
            """
            The **SubWorkflow** node invokes another saved workflow synchronously:

            • **childWorkflowId** — select the child workflow from the dropdown in the Inspector.
            • **passInput** — when enabled, the current payload is passed as the child's trigger input.
            • **outputMode** — `passthrough` (last child output) | `merged` (all outputs) | `summary` (metadata).

            **Constraints:**
            • Recursion is limited to 5 levels.
            • Child workflows cannot contain `Dangerous` or `ArmedRequired` nodes.
            • When exporting, all referenced child workflows are bundled automatically.
            """,
            [
                "How to activate a workflow?",
                "What is the export feature?",
                "What components are available?",
            ]
        ),

        new(
            [
                "http request",
                "http node",
                "rest api",
                "call api",
                "http connector",
                "http component",
                "web request",
                "api call",
                "http get",
                "http post",
            ],
            """
            The **HTTP Request** node sends an HTTP call and captures the response:

            • **url** — target URL.
            • **method** — `GET` `POST` `PUT` `PATCH` `DELETE`.
            • **body** — request body (JSON or text).
            • **authMode** — `none` | `apikey` | `bearer` | `basic` | `oauth2`.

            **Outputs available to downstream nodes:**
            • `statusCode` (number) · `body` (object or string) · `headers` (object) · `ok` (boolean — true when 2xx).

            In **Dry-Run mode**, no real HTTP call is made — the node returns `{ok: true, statusCode: 200, __dryRun: true}`.
            """,
            [
                "What is Dry-Run?",
                "What is Condition?",
                "What components are available?",
            ]
        ),

        new(
            [
                "sftp",
                "sftp node",
                "sftp read",
                "sftp write",
                "sftp connector",
                "remote file transfer",
                "ssh file transfer",
                "download sftp",
                "upload sftp",
            ],
            """
            The **SFTP** connector transfers files to/from remote servers via SSH:

            • **`sftp.sftpRead`** — downloads and reads files from a remote SFTP server.
              Settings: `host`, `port` (default 22), `username`, `password`, `remotePath`, `filter`, `encoding`.
              Outputs: array of `{ file, name, size, content }` objects.

            • **`sftp.sftpWrite`** — uploads content to a file on a remote SFTP server.
              Settings: `host`, `port`, `username`, `password`, `remotePath`, `content`, `encoding`, `append`.
              Uses pipeline input when `content` is empty.

            Both capabilities have **Sensitive** security level (credentials required, logged).
            In **Dry-Run mode**, no actual SFTP connection is made.
            """,
            [
                "What is Dry-Run?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "grafana",
                "grafana node",
                "grafana annotation",
                "grafana metrics",
                "grafana push",
                "grafana dashboard",
                "grafana snapshot",
                "grafana query",
                "grafana connector",
                "post to grafana",
                "push metrics grafana",
            ],
            """
            The **Grafana** connector integrates with Grafana for observability and dashboarding:

            • **`grafana.grafanaAnnotation`** — posts annotations to a dashboard panel (events, deployments).
              Settings: `url`, `apiKey`, `authMode`, `dashboardUid`, `panelId`, `text`, `tags`.

            • **`grafana.grafanaPushMetrics`** — pushes metrics to Grafana’s Prometheus-compatible endpoint.
              Settings: `url`, `apiKey`, `endpoint`, `metricName`, `value`, `labels` (JSON).

            • **`grafana.grafanaSnapshot`** — creates a point-in-time dashboard snapshot for sharing.
              Settings: `url`, `apiKey`, `dashboardUid`, `name`, `expires`.

            • **`grafana.grafanaDashboard`** — creates or updates a dashboard from JSON (Dangerous security level).
              Settings: `url`, `apiKey`, `dashboardJson`, `folderId`, `overwrite`.

            • **`grafana.grafanaQuery`** — queries a Grafana data source (Safe, side-effect free).
              Settings: `url`, `apiKey`, `datasourceUid`, `query`, `from`, `to`.

            All capabilities support **`{{field}}`** template placeholders resolved from pipeline input.
            Auth modes: API Key (Bearer token) or Basic Auth (user/pass).
            """,
            [
                "What is SFTP?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "barcode",
                "barcode scanner",
                "scan barcode",
                "qr code",
                "cod de bare",
                "scanner",
                "barcode reader",
                "barcode connector",
                "read barcode",
                "parse barcode",
            ],
            """
            The **Barcode Scanner** connector reads and parses barcodes from serial-connected scanners:

            • **`barcode.barcodeRead`** — reads a single barcode from a serial port (USB HID/COM/ttyUSB). Waits for scan or timeout.
              Settings: `port`, `baudRate`, `delimiter`, `timeoutMs`, `trimWhitespace`, `expectedFormat`.

            • **`barcode.barcodeParse`** — parses a barcode string to detect format (EAN-13, EAN-8, UPC-A, Code 39, Code 128, QR), validate checksums, and extract country/prefix.
              Settings: `barcodeField` (field path in pipeline input, default `barcode`).

            • **`barcode.barcodeScanTrigger`** (Trigger) — continuously listens on a serial port for scans and fires a workflow trigger for each barcode.
              Settings: `port`, `baudRate`, `delimiter`.

            Typical workflow: Barcode Scan Trigger → Parse Barcode → HTTP POST to inventory API.
            Supports `{{field}}` template placeholders. Format detection uses modulo-10 checksum for EAN/UPC.
            """,
            [
                "What is MQTT?",
                "What components are available?",
                "What is Grafana?",
            ]
        ),

        new(
            [
                "gpio",
                "raspberry pi",
                "raspi",
                "rpi",
                "bcm pin",
                "gpio pin",
                "button press",
                "gpio edge",
                "rising edge",
                "falling edge",
                "pull up",
                "pull down",
            ],
            """
            The **GPIO** connector monitors physical pins on edge hardware (Raspberry Pi, Linux SBC):

            • **`gpio.edge`** (Trigger) — fires when a GPIO pin transitions (rising/falling edge).
              Settings: `pin` (BCM number), `edge` (Rising/Falling/Both), `pullMode` (None/PullUp/PullDown), `debounceMs`.
              Outputs: `pin`, `edge`, `timestamp`.

            On-prem only — requires `System.Device.Gpio` and Linux/RPi hardware.
            Activate in the **Jobs** panel with **GpioEdgeTrigger** using the same pin settings.

            Typical workflow: GPIO Edge → MQTT Publish or Slack notification on button press.
            """,
            [
                "What triggers are supported?",
                "What is MQTT?",
                "What components are available?",
            ]
        ),

        new(
            [
                "geo",
                "geofence",
                "geofencing",
                "gps distance",
                "haversine",
                "latitude longitude",
                "fleet tracking",
                "delivery zone",
                "inside fence",
                "great circle distance",
            ],
            """
            The **Geo** connector provides GPS math for logistics and fleet workflows (cloud-compatible):

            • **`geo.distance`** — great-circle (Haversine) distance between two lat/lon points. Settings: `lat1`, `lon1`, `lat2`, `lon2`, `unit` (`km` or `mi`). Outputs: `distance`, `unit`.

            • **`geo.geofence`** — checks whether a point is inside a circular fence. Settings: `lat`, `lon`, `centerLat`, `centerLon`, `radiusMeters`. Outputs: `inside` (boolean), `distanceMeters`.

            Use `{{field}}` placeholders to pass live GPS coordinates from upstream HTTP/MQTT nodes.

            Typical workflow: Webhook GPS payload → Geofence → Slack alert if inside depot.
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
                "What is MQTT?",
            ]
        ),

        new(
            [
                "lorawan",
                "lora wan",
                "ttn",
                "the things network",
                "chirpstack",
                "dev eui",
                "fport",
                "uplink",
                "downlink",
                "lora sensor",
                "lns",
                "network server",
            ],
            """
            The **LoRaWAN** connector integrates TTN v3 and ChirpStack network servers:

            • **`lorawan.decode`** (Transform, cloud-compatible) — normalizes TTN/ChirpStack uplink JSON from Webhook or MQTT into `devEui`, `fPort`, `frmPayload`, `decodedPayload`, RSSI/SNR.

            • **`lorawan.downlink`** (Action) — queues a downlink via **TTN HTTP API** (cloud) or **MQTT** topic (TTN/ChirpStack formats).

            • **`trigger.lorawan`** — fires on MQTT uplink topics (`v3/{app}@{tenant}/devices/+/up` or ChirpStack `application/{app}/device/+/event/up`). On-prem / runtime only.

            Typical workflow: Webhook (TTN HTTP integration) → Decode Uplink → Slack alert; or LoRaWAN Trigger → Decode → InfluxDB write.

            For cloud downlinks without local MQTT, set transport **ttnHttp** with cluster host + API key.
            """,
            [
                "What is MQTT?",
                "What triggers are supported?",
                "What is InfluxDB?",
            ]
        ),

        new(
            [
                "sla",
                "escalation timer",
                "escalate",
                "breach",
                "deadline timer",
                "response time",
                "ticket sla",
                "approval timer",
                "ops escalation",
                "remaining minutes",
            ],
            """
            The **SLA / Escalation Timer** connector computes deadlines and breach status for tickets, approvals, and ops items (cloud-compatible, **stateless** — no built-in storage):

            • **`sla.startTimer`** — computes a deadline from now + duration. Settings: `entityId`, `durationMinutes`, `escalateTo`. Outputs: `deadline`, `startedAt`, `status` (`running`).

            • **`sla.checkTimer`** — compares a supplied `deadline` (ISO timestamp from upstream or DB) against now. Settings: `deadline`, `autoEscalate`. Outputs: `status` (`running`/`breached`/`escalated`), `remainingMinutes`.

            • **`sla.escalateTimer`** — formats an escalation payload for messaging/ticketing nodes. Settings: `escalateTo`, `reason`. Outputs: `status` (`escalated`), `escalateTo`, `reason`.

            Pass `{{deadline}}` from a prior Start Timer node or store deadlines in your ticket system.

            Typical workflow: Webhook ticket → Start SLA 60 min → Cron Check Timer → Escalate → Slack.
            """,
            [
                "What is Slack?",
                "What components are available?",
                "What triggers are supported?",
            ]
        ),

        new(
            [
                "xml",
                "xpath",
                "soap",
                "soap response",
                "parse xml",
                "legacy xml",
                "xml payload",
                "xml extract",
                "namespace prefix",
            ],
            """
            The **XML** connector parses legacy XML and SOAP payloads with XPath. **On-prem only** — not in cloud registry.

            • **`xml.parse`** — extracts value(s) from XML text. Settings: `xmlText` (or upstream input), `xpath` (required), `resultField`, `multiple`, `namespaces` (`prefix=uri;...`), `passThrough`.
              Outputs: `ok`, plus the field named by `resultField` (string or string[]).

            XXE-safe: DTD processing prohibited, no external entity resolution.

            Typical workflow: HTTP Request (SOAP endpoint) → XML Parse → Condition → Log/Alert.
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
                "How to export a runtime agent?",
            ]
        ),

        new(
            [
                "mqtt node",
                "mqtt connector",
                "mqtt publish",
                "mqtt subscribe",
                "what is mqtt",
                "how to use mqtt",
                "mqtt component",
            ],
            """
            The **MQTT** connector has two capabilities:

            • **`mqtt.subscribe`** — listens on a topic and passes messages downstream.
              Settings: `brokerHost`, `brokerPort`, `topic`, `username`, `password`.
              Outputs: `topic`, `payload`, `raw`, `receivedAt`.

            • **`mqtt.publish`** — publishes a message to a topic.
              Settings: `brokerHost`, `brokerPort`, `topic`, `payload`, `username`, `password`.

            MQTT can also be used as a **Trigger** (`MqttEventTrigger`) to start a workflow when a message arrives on a configured topic.
            """,
            [
                "What triggers are supported?",
                "What is IoT Hub?",
                "What components are available?",
            ]
        ),

        new(
            [
                "weather node",
                "weather component",
                "get weather",
                "weather api",
                "weather connector",
                "weather data",
                "current weather",
            ],
            """
            The **Weather** node fetches current weather conditions:

            • **provider** — `open-meteo` (free, no key) | `openweathermap` | `weatherapi`.
            • **location** — city name or lat/lon coordinates.
            • **units** — `metric` or `imperial`.
            • **apiKey** — required only for paid providers.

            **Outputs:** `weather.temperature` · `weather.humidity` · `weather.windSpeed` · `weather.precipitationAmount` · `weather.isRaining` (boolean) · `weather.condition` · `weather.status`.

            Use `open-meteo` provider for free testing — no API key needed.
            """,
            [
                "What is Condition?",
                "How to set fieldPath?",
                "What is HTTP Request?",
            ]
        ),

        new(
            [
                "vision node",
                "ocr node",
                "image recognition",
                "text extraction",
                "ocr component",
                "what is vision",
                "ocr connector",
                "read text from image",
            ],
            """
            The **Vision: OCR** node extracts text from an image file:

            • **imagePath** — path to the image file (PNG, JPEG, BMP, TIFF).
            • **language** — hint for the OCR engine (e.g. `eng`).

            The extracted text is available downstream as `text`.

            In **Dry-Run mode**, no image processing occurs — returns `{text: '[DRY-RUN]', __dryRun: true}`.
            """,
            [
                "What is Dry-Run?",
                "What is Transform?",
                "What components are available?",
            ]
        ),

        new(
            [
                "speech",
                "speech node",
                "stt",
                "tts",
                "text to speech",
                "speech to text",
                "voice workflow",
                "whisper",
                "piper",
                "transcribe audio",
                "voice gender",
            ],
            """
            The **Speech** connector (`speech`) provides offline voice I/O — **on-prem only**:

            • **`speech.transcribe`** — speech-to-text from a local WAV file using **Whisper.net** (MIT). Settings: `audioPath`, `sttProfile`, `modelsRoot`.
            • **`speech.synthesize`** — text-to-speech using **Piper** (MIT) with **male/female** voice selection. Settings: `text`, `voiceGender`, `language`, `outputPath`, `piperPath`.

            Models folder (default): `%LocalApplicationData%\Dalsavik\speech\models\`
            • STT: download `ggml-tiny.en.bin` (Whisper.cpp models on Hugging Face)
            • TTS: extract Sherpa/Piper voice packs (e.g. `vits-piper-en_US-amy-low`) + install `piper.exe`

            Use cases: call-center transcription, factory-floor voice alerts, hands-free workflows.
            """,
            [
                "What is Vision OCR?",
                "What connectors are available?",
                "GPIO trigger",
            ]
        ),

        new(
            [
                "memory vault",
                "memoryvault",
                "memory vault node",
                "memory vault component",
                "document memory",
                "store document ocr",
                "private rag",
                "document vault",
                "remember document",
                "vault ocr",
                "extract invoice",
                "memory vault store",
                "invoice desk",
                "replace ocr",
                "chat vault",
            ],
            """
            The **Memory Vault** connector (`memoryVault`) exposes **one palette block** — `memoryVault.chat` — that replaces Vision OCR + PDF extract + fieldExtractor + AI Q&A + file store for vault workflows:

            • Attach a file to **save** (OCR + structured fields in the same turn), or message to ask / summarize / preview / extract / list / remind / trash.
            • Empty message + file → auto “save and extract key fields” (invoice desk / folder triggers).
            • Reminders: “Remind me…”, cron → “Check due reminders”, then “Acknowledge reminders”.
            • Outputs: `itemId`, `extractedText`, `structuredData` / `extractedJson`, `hasStructuredData`, `hasFields`, flat fields like `{{supplier}}` / `{{invoiceNumber}}` / `{{totalAmount}}`, plus `requiresApproval` when a destructive action needs confirm.

            Storage: on-prem SQLite under `%LocalAppData%\Dalsavik\memoryvault\`; cloud MySQL. AI: default **Dalsavik Cloud AI** (Landing `/api/ollama`); optional Ollama on the agent PC.

            Templates: **#255 Extract Invoice (Folder)** (first step), **#261 Email desk**, **#254 Save from Folder**, **#258 Save from Webhook**, **#259 Ask saved docs**, **#257 Create Reminder**, **#256 Due Reminders**, **#260 Ask via Webhook**.
            """,
            [
                "What is Vision OCR?",
                "What is AI Query?",
                "Find Memory Vault template",
                "What triggers are available?",
            ]
        ),
        new(
            [
                "file system",
                "filesystem",
                "read file",
                "write file",
                "file connector",
                "file node",
                "watch folder",
                "read serial",
                "serial port",
            ],
            """
            The **File System** connector provides local I/O capabilities:

            • **`filesystem.readFile`** — reads content from a local file. Settings: `path`, `encoding`, `filter`.
            • **`filesystem.writeFile`** — writes or appends content to a file. Settings: `path`, `content`, `encoding`, `append`.
            • **`filesystem.readSerial`** — reads from a serial port (COM/ttyUSB). Settings: `port`, `baudRate`, `timeoutMs`, `readMode` (line/all).

            All support `{{field}}` template placeholders.
            """,
            [
                "What is SFTP?",
                "What is Modbus TCP?",
                "What components are available?",
            ]
        ),

        new(
            [
                "modbus",
                "modbus tcp",
                "modbus node",
                "plc",
                "plc connector",
                "holding register",
                "read registers",
                "write register",
                "modbus connector",
                "industrial gateway",
                "modbus request",
            ],
            """
            The **Modbus TCP** connector communicates with PLCs and industrial gateways over TCP (port 502):

            • **`modbusTcp.request`** — single node for read/write Modbus operations.
              Settings: `host` (IP/hostname), `port` (default 502), `unitId` (slave ID), `operation` (readCoils, readDiscreteInputs, readHoldingRegisters, readInputRegisters, writeSingleCoil, writeSingleRegister, writeMultipleRegisters), `startAddress`, `count`, `dataType`, `writeValue` / `writeValues`.
            • **`modbusTcp.discoverSlaves`** — scan unit IDs on a known host (read-only FC3 probe).
            • **`modbusTcp.testConnection`** — protocol-level connectivity check for host + unit ID.

            **Discovery panel** can also scan a subnet/CIDR for Modbus TCP hosts and optionally probe unit IDs (Industrial intent). Subnet-wide host discovery stays in Discovery; workflow nodes cover known-host slave scan / test.

            **On-prem / runtime only** — requires LAN access to the target device. Not available in cloud execution; exported workflows keep the node for design-time viewing.

            Typical workflow: **Timer Trigger** → **Modbus TCP Request** → **Condition** / **Database Write** / **HTTP Alert**.
            """,
            [
                "discovery panel",
                "What is Serial Bus?",
                "How to export a workflow?",
            ]
        ),

        new(
            [
                "s7",
                "siemens s7",
                "s7 plc",
                "s7comm",
                "s7 read tag",
                "s7 write tag",
                "s7.readTag",
                "s7.writeTag",
                "siemens plc",
            ],
            """
            The **Siemens S7** connector reads and writes PLC tags over S7comm:

            • **`s7.readTag`** — reads a tag (e.g. `DB1.DBD0`, `M0.0`, `I0.1`).
              Settings: `host`, `rack`, `slot`, `cpuType` (S71200, S71500, …), `address`, `dataType`.
            • **`s7.writeTag`** — writes a value (Dangerous — requires approval).

            **On-prem / runtime only** — requires LAN access to the PLC.

            Typical workflow: **Timer Trigger** → **S7 Read Tag** → **Condition** / **Database Write**.
            """,
            [
                "What is Modbus TCP?",
                "What is OPC UA?",
                "What components are available?",
            ]
        ),

        new(
            [
                "bacnet",
                "bacnet/ip",
                "bacnet ip",
                "bms",
                "building automation",
                "hvac controller",
                "read property",
                "write property",
                "present value",
                "analog input",
                "analog output",
                "bacnet.readProperty",
                "bacnet.writeProperty",
            ],
            """
            The **BACnet** connector communicates with building automation controllers over BACnet/IP (UDP port 47808):

            • **`bacnet.readProperty`** — reads a property (usually `presentValue`) from an object such as analogInput, analogOutput, or binaryValue.
              Settings: `ipAddress`, `deviceId`, `objectType`, `objectInstance`, `propertyId`.
            • **`bacnet.writeProperty`** — writes a value with optional priority (1–16).

            **On-prem / runtime only** — requires LAN access to the BACnet device.

            Typical workflow: **Timer Trigger** → **BACnet Read Property** → **Condition** / **Database Write** / **HTTP Alert**.
            """,
            [
                "What is Modbus TCP?",
                "What is OPC UA?",
                "What components are available?",
            ]
        ),

        new(
            [
                "graphql",
                "gql",
                "graphql api",
                "graphql query",
                "graphql mutation",
                "apollo",
                "hasura",
                "graphql.request",
            ],
            """
            The **GraphQL** connector executes queries and mutations over HTTP POST:

            • **`graphql.request`** — sends a GraphQL operation to an endpoint.
              Settings: `endpoint`, `query`, `variables` (JSON), `operationName`, `headers` (JSON), `authToken` (Bearer).
              Outputs: `ok`, `data`, `errors`.

            Cloud-compatible when the endpoint is reachable. Find nodes under **Network & Integration**.
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "grpc",
                "grpc call",
                "rpc",
                "protobuf",
                "proto",
                "microservice",
                "grpc.call",
                "unary grpc",
                "trigger.grpc",
                "grpc stream",
            ],
            """
            The **gRPC** connector supports unary calls and server-streaming event triggers:

            • **`grpc.call`** — calls a unary gRPC method with a JSON request payload.
              Settings: `endpoint` (host:port), `service`, `method`, `requestPayload` (JSON), `metadata` (JSON), `useTls`.
              Outputs: `ok`, `response`.

            • **`trigger.grpc`** — fires when a message arrives on a subscribed gRPC server stream.
              Settings: same as `grpc.call`; the method must be a **server-streaming** RPC.

            Cloud-compatible for unary calls when the server is reachable. Stream triggers run as background listeners.
            """,
            [
                "What is GraphQL?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "what is crypto",
                "crypto connector",
                "crypto component",
                "crypto.hash",
                "crypto.hmac",
                "crypto.encrypt",
                "crypto.decrypt",
            ],
            """
            The **Crypto** connector provides hash, HMAC, and AES encryption utilities:

            • **`crypto.hash`** — MD5, SHA-1, SHA-256, SHA-384, SHA-512 digests (hex or base64).
            • **`crypto.hmac`** — HMAC signatures with a secret key (webhook signing, API auth).
            • **`crypto.encrypt`** / **`crypto.decrypt`** — AES-256-CBC with base64 key and IV.

            Cloud-compatible. Find nodes under **Data & Transform**.
            """,
            [
                "What is HTTP Request?",
                "What is gRPC?",
                "What components are available?",
            ]
        ),

        new(
            [
                "what is jwt",
                "jwt connector",
                "jwt component",
                "json web token",
                "jwt.sign",
                "jwt.verify",
                "bearer token",
            ],
            """
            The **JWT** connector signs and verifies JSON Web Tokens (HMAC HS256/384/512):

            • **`jwt.sign`** — creates a signed JWT from a JSON payload, optional iss/sub/exp.
            • **`jwt.verify`** — validates signature and expiry; outputs `valid` and decoded `payload`.

            Cloud-compatible. Use for API auth, webhook security, and service-to-service tokens.
            """,
            [
                "What is Crypto?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "what is circuit breaker",
                "circuit breaker connector",
                "circuit breaker component",
                "circuitbreaker.guard",
                "circuitbreaker.recordresult",
                "circuit guard",
                "record result circuit",
            ],
            """
            The **Circuit Breaker** connector protects workflows from repeatedly calling unstable endpoints:

            • **`circuitBreaker.guard`** — blocks execution when the named circuit is **Open**; allows through when **Closed** or **HalfOpen**.
            • **`circuitBreaker.recordResult`** — reports **success** or **failure** after a guarded call, updating circuit state.

            Typical pattern: **Guard** → **HTTP/gRPC call** → **Record Result**. Cloud-compatible.
            """,
            [
                "What is HTTP Request?",
                "What is Condition?",
                "What components are available?",
            ]
        ),

        new(
            [
                "rs232",
                "rs485",
                "serial bus",
                "serial port",
                "com port",
                "rs-485",
                "rs-232",
                "half duplex",
                "serial connector",
                "read serial",
                "write serial",
                "ttyusb",
            ],
            """
            The **Serial Bus** connector reads or writes over RS232 or RS485 COM ports:

            • **`serialBus.request`** — single node for read or write operations.
              Settings: `interface` (rs232/rs485), `operation` (read/write), `port`, `baudRate`, `parity`, `dataBits`, `stopBits`, `readMode` (line/all/bytes), `writeData`, `payloadEncoding` (utf8/ascii/hex), `rtsDirection` (auto RTS for RS485 USB adapters), `preTransmitMs`, `postTransmitMs`.

            **On-prem / runtime only** — requires a local COM or ttyUSB device.

            Legacy `filesystem.readSerial` is hidden; use Serial Bus for new workflows.
            """,
            [
                "What is Modbus TCP?",
                "What components are available?",
                "How to export a workflow?",
            ]
        ),

        new(
            [
                "command line",
                "commandline",
                "shell",
                "execute command",
                "cmd",
                "bash",
                "powershell",
                "run command",
                "run script",
                "terminal",
                "shell command",
            ],
            """
            The **Command Line** connector executes shell commands on the host OS:

            • **`commandLine.executeCommand`** — runs a command and captures stdout, stderr, and exit code.
              Settings: `command` (required), `arguments`, `workingDirectory`, `timeoutSeconds` (default 60, max 600), `shell` (toggle, default true).

            Supports `{{field}}` template placeholders in arguments and working directory, plus `{{$var.key}}` for global/workflow variable substitution.

            Security level: **Dangerous** — requires operator approval before execution.
            Shell mode uses `cmd /c` on Windows, `/bin/zsh -lc` on macOS, or `/bin/sh -c` on Linux. Output is capped at 1 MB. Process is killed on timeout.

            In **Dry-Run mode**, no process is spawned — returns what command would execute.

            For in-pipeline JavaScript (no shell), use **`script.execute`** instead.

            Wiki: `/wiki/command-line`.
            """,
            [
                "What are global variables?",
                "What is File System?",
                "What components are available?",
            ]
        ),

        new(
            [
                "javascript",
                "js code",
                "script node",
                "run javascript",
                "custom logic",
                "jint",
                "sandboxed script",
                "code node",
                "script block",
                "pipeline script",
            ],
            """
            The **Script** connector runs **sandboxed JavaScript** in-process (Jint) — no shell spawn:

            • **`script.execute`** — evaluates user JavaScript against pipeline `input` and `vars` (workflow + global variables).
              Settings: `code` (textarea, required), `timeoutSeconds` (default 10, max 60).

            **Script API:** `input` (upstream value), `vars` (key→string map), `log(...)` for debug lines, `return` object for downstream.

            Outputs: `output`, `logs[]`, `durationMs`.

            Security level: **Dangerous** — operator approval required at runtime.
            **On-prem / runtime agent only** (`CloudCompatible = false`). Built into `Dalsavik.Runtime` exports and multi-workflow bundles — no plugin DLL.

            Use **Transform** for declarative reshaping; use **Command Line** for OS/shell commands.

            Wiki: `/wiki/script-execute`.
            """,
            [
                "What is Command Line?",
                "What is Transform?",
                "How to export a workflow?",
            ]
        ),

        new(
            [
                "global variable",
                "global variables",
                "workflow variable",
                "workflow variables",
                "persistent variable",
                "persistent variables",
                "{{$var",
                "$var.key",
                "read variable",
                "write variable",
                "variable read",
                "variable write",
                "jobs panel variables",
                "shared variable",
                "cross workflow variable",
                "variabile globale",
                "variabila globala",
            ],
            """
            **Global Variables** and **workflow-scoped variables** let you store key-value pairs that survive across runs and can be reused in node settings.

            **Syntax in node settings:** `{{$var.key}}` — resolves **global** first, then falls back to the current workflow's variable. Also works alongside `{{field.path}}` from pipeline input.

            **Nodes (Automation palette):**
            • **`automation.variableRead`** — Read Variable. Settings: `scope` (`workflow` | `global`), `key`, optional `defaultValue`. Outputs: `value`, `exists`, `key`.
            • **`automation.variableWrite`** — Write Variable. Settings: `scope`, `key`, `value` (supports `{{field}}` placeholders), optional `delete` flag. Outputs: `key`, `value`, `previousValue`.

            **Manage in Studio:** Jobs panel → **Variables** tab → **Workflow** or **Global** sub-tab. Add, edit, or delete keys directly. Global variables are shared across all workflows on the same instance.

            **Where placeholders work:** HTTP, MQTT, SSH, SFTP, Command Line, Grafana, email, ticketing connectors, JSON Composer (`$var:name` or `{{$var.key}}`), and most action nodes.

            **Inspector:** fields containing `{{$var.*}}` show a violet highlight and a "Uses global variables" badge.

            **Runtime export:** workflow and global variables are included in the agent manifest and seeded when the runtime starts (including multi-workflow bundles).

            **Cloud:** global variables are available in cloud admin via `/api/global-variables` (admin-only write). Same `{{$var.key}}` syntax in cloud-ready workflows.

            Wiki: `/wiki/global-variables`, `/wiki/read-variable`, `/wiki/write-variable`, `/wiki/jobs-panel`. Blog: `/blog/global-variables`.
            """,
            [
                "What is Command Line?",
                "How to export a workflow?",
                "What components are available?",
            ]
        ),

        new(
            [
                "database",
                "external database",
                "sql query",
                "execute query",
                "database connector",
                "postgresql",
                "sql server",
                "mysql",
                "call procedure",
                "database node",
            ],
            """
            The **External Database** connector supports PostgreSQL, SQL Server, and MySQL:

            • **`externalDb.executeQuery`** — runs a SELECT query and returns rows. Settings: `provider`, `connectionString`, `query`.
            • **`externalDb.executeCommand`** — runs INSERT/UPDATE/DELETE. Settings: same + returns affected row count.
            • **`externalDb.callProcedure`** — calls a stored procedure. Settings: `procedureName`, `parameters` (JSON).
            • **`externalDb.testConnection`** — verifies connectivity.

            Security level: Sensitive (credentials required). Connection strings are stored in the credential vault.
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "iot hub",
                "azure iot hub",
                "iot hub connector",
                "device twin",
                "cloud to device",
                "iot hub node",
            ],
            """
            The **Azure IoT Hub** connector interacts with Azure IoT Hub:

            • **`iothub.sendD2C`** — sends device-to-cloud telemetry messages.
            • **`iothub.invokeMethod`** — invokes a direct method on a device.
            • **`iothub.getTwin`** — reads the device twin (reported + desired properties).
            • **`iothub.updateTwin`** — updates desired properties on the device twin.

            Settings: `connectionString`, `deviceId`. Security level: Sensitive.
            """,
            [
                "What is MQTT?",
                "What components are available?",
            ]
        ),

        new(
            [
                "zigbee",
                "zigbee node",
                "zigbee connector",
                "zigbee2mqtt",
                "zigbee device",
                "zigbee protocol",
            ],
            """
            The **ZigBee** connector communicates with ZigBee devices:

            • **`zigbee.sendCommand`** — sends a command to a ZigBee device.
            • **`zigbee.readSensor`** — reads the latest sensor payload via Zigbee2MQTT.
            • **`zigbee.deviceList`** — lists paired devices from the Z2M bridge.

            Typically used with Zigbee2MQTT. Settings: `mqttHost`, `deviceName`, `command`/`payload`.
            """,
            [
                "What is MQTT?",
                "What is Matter?",
                "What components are available?",
            ]
        ),

        new(
            [
                "matter",
                "matter node",
                "matter connector",
                "matter device",
                "matter protocol",
                "thread device",
                "csa matter",
                "mdns matter",
            ],
            """
            The **Matter** connector communicates with Matter (CSA) devices on your LAN:

            • **`matter.discoverDevices`** — DNS-SD/mDNS discovery (_matter._tcp, Thread/OTBR optional).
            • **`matter.sendRaw`** — sends a hex UDP payload to a Matter endpoint (port 5540 default).
            • **`matter.receiveRaw`** — listens for UDP Matter packets for a bounded interval.

            Discover devices in **Devices → Find devices → Smart devices** (Matter scan). Accepted devices get semantic profiles (bulb, plug, sensor) and health monitoring via mDNS. Runtime errors are logged server-side; workflow toasts show actionable messages only. Full on/off control requires PASE/CASE session setup before raw payloads.
            """,
            [
                "What is ZigBee?",
                "How does device discovery work?",
                "What components are available?",
            ]
        ),

        new(
            [
                "z-wave",
                "zwave",
                "zwave node",
                "zwave connector",
                "z-wave device",
            ],
            """
            The **Z-Wave** connector communicates with Z-Wave devices:

            • **`zwave.sendCommand`** — sends a command to a Z-Wave node.
            • **`zwave.getValue`** — reads a value from a Z-Wave node.

            Settings: `nodeId`, `commandClass`, `endpoint`, `value`.
            """,
            [
                "What is ZigBee?",
                "What components are available?",
            ]
        ),

        new(
            [
                "bluetooth",
                " ble",
                "bluetooth connector",
                "bluetooth le",
                "bluetooth node",
                "bluetooth device",
            ],
            """
            The **Bluetooth LE** connector scans and communicates with BLE peripherals:

            • **`bluetooth.scan`** — discovers nearby BLE devices.
            • **`bluetooth.readCharacteristic`** — reads a GATT characteristic value.
            • **`bluetooth.writeCharacteristic`** — writes a value to a GATT characteristic.

            Settings: `deviceAddress`, `serviceUuid`, `characteristicUuid`.
            """,
            [
                "What is ZigBee?",
                "What components are available?",
            ]
        ),

        new(
            [
                "tuya",
                "tuya connector",
                "tuya device",
                "tuya local",
                "tuya node",
                "tuya smart",
            ],
            """
            The **Tuya Local** connector communicates with Tuya/Smart Life devices on the local network:

            • **`tuya.getStatus`** — reads the current status of a Tuya device.
            • **`tuya.setDps`** — sets data point values on a Tuya device.

            Settings: `deviceId`, `localKey`, `ip`, `dps` (data points JSON). No cloud API needed — direct local control.
            """,
            [
                "What is ZigBee?",
                "What components are available?",
            ]
        ),

        new(
            [
                "teams",
                "discord",
                "team messaging",
                "messaging connector",
                "send teams message",
                "send discord message",
            ],
            """
            The **Team Messaging** connector integrates with Slack, Microsoft Teams, and Discord:

            • **`messaging.sendMessage`** — sends a plain text message to a channel.
            • **`messaging.sendRichMessage`** — sends a formatted/embedded message.
            • **`messaging.getChannelHistory`** — retrieves recent messages from a channel.
            • **`messaging.createChannel`** — creates a new channel/conversation.

            Settings: `platform` (slack/teams/discord), `webhookUrl` or `token`, `channelId`.

            For Slack-only workflows, prefer the dedicated **Slack** connector (`slack.postMessage`).
            """,
            [
                "What is the Slack connector?",
                "What components are available?",
            ]
        ),

        new(
            [
                "slack",
                "slack connector",
                "slack webhook",
                "post slack message",
                "slack notification",
                "slack alert",
                "incoming webhook",
                "slack.postMessage",
            ],
            """
            The **Slack** connector posts messages to Slack channels:

            • **`slack.postMessage`** — posts a message via an Incoming Webhook URL or the chat.postMessage API.

            Settings: `webhookUrl` (secret), `channel` (optional override, e.g. `#alerts`), `message` (plain text or Slack mrkdwn).
            Outputs: `ok` (boolean), `ts` (message timestamp when using the Web API).

            Cloud-compatible. Find it in the palette under **Cloud & External Services**.
            """,
            [
                "What is Team Messaging?",
                "How to send alerts?",
                "What components are available?",
            ]
        ),

        new(
            [
                "salesforce",
                "salesforce connector",
                "salesforce crm",
                "create lead",
                "create case",
                "update record",
                "salesforce lead",
                "salesforce case",
                "salesforce.createLead",
                "salesforce.createCase",
                "salesforce.updateRecord",
            ],
            """
            The **Salesforce** connector integrates with Salesforce CRM via the REST API:

            • **`salesforce.createLead`** — creates a Lead (`firstName`, `lastName`, `company`, `email`, `phone`, `leadSource`, optional `extraFieldsJson`).
            • **`salesforce.createCase`** — opens a support Case (`subject`, `description`, `priority`, `status`, optional `accountId`/`contactId`).
            • **`salesforce.updateRecord`** — PATCH any SObject by ID (`objectType`, `recordId`, `fieldsJson`).

            Connection settings (all capabilities): `instanceUrl`, `accessToken` (secret), `apiVersion` (default v59.0).
            Cloud-compatible. Find it in the palette under **Cloud & External Services**.
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "servicenow",
                "service now",
                "itsm",
                "incident",
                "change request",
                "work note",
                "it ticket",
                "helpdesk",
                "service desk",
                "serviceNow.createIncident",
                "serviceNow.updateIncident",
                "serviceNow.getIncident",
                "serviceNow.createChangeRequest",
                "serviceNow.addWorkNote",
                "serviceNow.uploadAttachment",
            ],
            """
            The **ServiceNow** connector integrates with ServiceNow instances via the Table API and OAuth password grant:

            • **`serviceNow.createIncident`** — create an incident (`title`, `description`, `urgency`, `impact`).
            • **`serviceNow.updateIncident`** — update by `sysId` (`state`, `shortDescription`, `description`).
            • **`serviceNow.getIncident`** — lookup by `incidentNumber` or `sysparm_query`.
            • **`serviceNow.createChangeRequest`** — create a change request (`title`, `description`, `risk`, `type`).
            • **`serviceNow.addWorkNote`** — add a work note to an incident (`sysId`, `workNotes`).
            • **`serviceNow.uploadAttachment`** — upload base64 file to a record (`tableName`, `tableSysId`, `fileName`, `contentBase64`).

            Connection: `instanceUrl`, `clientId`, `clientSecret`, `username`, `password` (OAuth).
            Cloud-compatible. Find nodes under **Cloud & External Services**.
            """,
            [
                "What is Salesforce?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "hubspot",
                "hubspot connector",
                "hubspot crm",
                "create contact",
                "create deal",
                "update contact",
                "hubspot contact",
                "hubspot deal",
                "hubspot.createContact",
                "hubspot.createDeal",
                "hubspot.updateContact",
            ],
            """
            The **HubSpot** connector integrates with HubSpot CRM via the CRM Objects API v3:

            • **`hubspot.createContact`** — creates a Contact (`email` required, `firstName`, `lastName`, `phone`, `company`, `website`, `lifecycleStage`, optional `extraPropertiesJson`).
            • **`hubspot.createDeal`** — creates a Deal (`dealName`, `dealStage`, optional `pipeline`, `amount`, `closeDate`, `associatedContactId`).
            • **`hubspot.updateContact`** — updates a Contact by ID or email (`lookupBy`, `contactId`, `propertiesJson`).

            Connection setting (all capabilities): `accessToken` (Private App token, secret).
            Cloud-compatible. Find it in the palette under **Cloud & External Services**.
            """,
            [
                "What is Salesforce?",
                "What components are available?",
            ]
        ),

        new(
            [
                "stripe",
                "stripe connector",
                "stripe payments",
                "payment intent",
                "create customer",
                "refund payment",
                "stripe webhook",
                "stripe checkout",
                "stripe.createPaymentIntent",
                "stripe.createCustomer",
                "stripe.refundPayment",
                "stripe.webhookEvent",
                "payment_intent.succeeded",
            ],
            """
            The **Stripe** connector integrates with the Stripe REST API:

            • **`stripe.createPaymentIntent`** — creates a PaymentIntent (`secretKey`, `amount` in smallest currency unit, `currency`, optional `customerId`, `description`, `metadataJson`). Returns `clientSecret` for front-end confirmation.
            • **`stripe.createCustomer`** — creates a Customer (`secretKey`, `email`, optional `name`, `phone`, `metadataJson`).
            • **`stripe.refundPayment`** — issues a refund (`secretKey`, `paymentIntentId`, optional partial `amount`, `reason`).
            • **`stripe.parseWebhook`** — validates Stripe-Signature and parses event JSON (`webhookSigningSecret`, `rawBody`, `stripeSignature`). Use after a generic **Webhook** trigger.
            • **`stripe.webhookEvent`** — dedicated trigger node; fires when Stripe POSTs to `/webhooks/stripe` on exported runtime (`webhookSigningSecret`, optional `eventTypeFilter`).

            Cloud-compatible. Find actions in **Cloud & External Services**; the webhook trigger is under **Triggers**.
            """,
            [
                "What is HubSpot?",
                "What components are available?",
            ]
        ),

        new(
            [
                "redis",
                "redis connector",
                "redis cache",
                "redis pub sub",
                "redis publish",
                "redis get",
                "redis set",
                "redis delete",
                "key value cache",
                "redis.get",
                "redis.set",
                "redis.delete",
                "redis.publish",
            ],
            """
            The **Redis** connector integrates with Redis via StackExchange.Redis:

            • **`redis.get`** — reads a string value from a key (`host`, `port`, `password`, `database`, `ssl`, `key`). Outputs: `ok`, `key`, `value`, `found`.
            • **`redis.set`** — sets a string value (`key`, `value`, optional `ttlSeconds`). Outputs: `ok`, `key`.
            • **`redis.delete`** — deletes a key. Outputs: `ok`, `key`, `deleted`.
            • **`redis.publish`** — publishes a message to a Pub/Sub channel (`channel`, `message`). Outputs: `ok`, `channel`, `subscribers`.

            Connection settings (all capabilities): `host` (default localhost), `port` (6379), `password` (secret), `database` (0), `ssl`.
            Cloud-compatible. Find GET/SET/DELETE in **Data & Transform**; PUBLISH in **Network & Integration**.
            """,
            [
                "What is Stripe?",
                "What components are available?",
            ]
        ),

        new(
            [
                "unit converter",
                "unit conversion",
                "convert temperature",
                "convert pressure",
                "convert weight",
                "convert length",
                "convert volume",
                "celsius to fahrenheit",
                "unit.convertTemperature",
                "unit.convertPressure",
                "unit.convertGeneric",
            ],
            """
            The **Unit Converter** connector transforms numeric values between measurement units:

            • **`unit.convertTemperature`** — Celsius, Fahrenheit, Kelvin.
            • **`unit.convertPressure`** — bar, psi, kPa.
            • **`unit.convertWeight`** — kg, g, lb.
            • **`unit.convertLength`** — m, cm, mm, inch, feet.
            • **`unit.convertVolume`** — L, mL, gallon, m³.
            • **`unit.convertGeneric`** — custom formula using `x` as input (e.g. `x * 3.28084`).

            Settings: `value`, `from`, `to`, optional `precision`. Outputs: `ok`, `result`, `from`, `to`, `inputValue`.
            Cloud-compatible. Find nodes in **Data & Transform**.
            """,
            [
                "What is Transform?",
                "What components are available?",
            ]
        ),

        new(
            [
                "prometheus",
                "prometheus connector",
                "promql",
                "alertmanager",
                "scrape metrics",
                "prometheus scrape",
                "prometheus query",
                "metrics endpoint",
                "/metrics",
                "prometheus.scrapeMetrics",
                "prometheus.queryPromQL",
                "prometheus.alertTrigger",
            ],
            """
            The **Prometheus** connector integrates with Prometheus and Alertmanager:

            • **`prometheus.scrapeMetrics`** — GET a `/metrics` exposition endpoint and return raw text (`url`, optional `timeoutMs`).
            • **`prometheus.queryPromQL`** — run an instant PromQL query via `GET /api/v1/query` (`serverUrl`, `query`, optional `timeoutMs`).
            • **`prometheus.alertTrigger`** — fires when Alertmanager POSTs a webhook (`path`). Outputs: `alertName`, `status`, `labels`, `annotations`, `startsAt`, `endsAt`.

            Cloud-compatible. Find scrape/query nodes under **Observability & Persistence**; the alert trigger is under **Triggers**.
            """,
            [
                "What is Grafana?",
                "What components are available?",
            ]
        ),

        new(
            [
                "influxdb",
                "influx db",
                "influx connector",
                "flux query",
                "line protocol",
                "write point",
                "time series bucket",
                "influx write",
                "influx query",
                "influxdb.writePoint",
                "influxdb.queryFlux",
            ],
            """
            The **InfluxDB** connector integrates with InfluxDB 2.x via the HTTP API:

            • **`influxdb.writePoint`** — writes a line-protocol point to a bucket (`url`, `token`, `org`, `bucket`, plus `lineProtocol` or `measurement`/`field`/`value`/`tags`).
            • **`influxdb.queryFlux`** — runs a Flux query via `POST /api/v2/query` and returns CSV (`url`, `token`, `org`, `flux`).

            Connection settings (all capabilities): `url` (e.g. http://localhost:8086), `token` (API token, secret), `org`, optional `timeoutMs`.
            Cloud-compatible. Find nodes under **Observability & Persistence**.
            """,
            [
                "What is Prometheus?",
                "What is Grafana?",
                "What components are available?",
            ]
        ),

        new(
            [
                "elasticsearch",
                "elastic",
                "elastic search",
                "elk",
                "kibana",
                "index document",
                "search documents",
                "query dsl",
                "full text search",
                "log analytics",
                "elastic.indexDocument",
                "elastic.searchDocuments",
                "elastic.scheduleSearch",
                "elastic.newDocumentDetected",
                "elastic.healthCheck",
            ],
            """
            The **Elasticsearch** connector integrates with Elasticsearch and Elastic Cloud via the official .NET client:

            • **`elastic.indexDocument`** — index a JSON document (`url`, `index`, optional `id`, `document`).
            • **`elastic.searchDocuments`** — run Query DSL search with pagination/scroll (`index`, `query`, `size`).
            • **`elastic.executeRawQuery`** — send any Elasticsearch API body (`index`, `body`).
            • **`elastic.bulkIndex`** — bulk-index a JSON array of documents.
            • **`elastic.aggregateData`** — run aggregations on an index.
            • **`elastic.healthCheck`** — cluster health (`status`, `numberOfNodes`).
            • **`elastic.scheduleSearch`** — trigger: periodic search that emits matching documents.
            • **`elastic.newDocumentDetected`** — trigger: fires when new documents appear in an index.

            Connection: `url`, `authenticationType` (ApiKey/Basic/Bearer/ElasticCloud), `apiKey` or credentials, optional `cloudId`.
            Cloud-compatible. Find nodes under **Observability & Persistence** and **Network & Integration**.
            """,
            [
                "What is InfluxDB?",
                "What is Kafka?",
                "What components are available?",
            ]
        ),

        new(
            [
                "opensearch",
                "open search",
                "aws opensearch",
                "amazon opensearch",
                "oss",
                "index document",
                "search documents",
                "query dsl",
                "log analytics",
                "openSearch.indexDocument",
                "openSearch.searchDocuments",
                "openSearch.scheduleSearch",
                "openSearch.newDocumentsDetected",
                "openSearch.alertTrigger",
                "openSearch.getClusterHealth",
            ],
            """
            The **OpenSearch** connector integrates with self-hosted OpenSearch and AWS OpenSearch Service:

            • **`openSearch.indexDocument`** — index a JSON document (`url`, `index`, optional `id`, `document`).
            • **`openSearch.searchDocuments`** — Query DSL search with pagination, scroll, and search_after.
            • **`openSearch.executeQueryDsl`** — send any OpenSearch API body (`index`, `query`).
            • **`openSearch.bulkIndex`** — bulk-index a JSON array of documents.
            • **`openSearch.aggregateData`** — run aggregations on an index.
            • **`openSearch.getClusterHealth`** — cluster health (`status`, `nodes`).
            • **`openSearch.scheduleSearch`** — trigger: periodic search that emits matching documents.
            • **`openSearch.newDocumentsDetected`** — trigger: fires when new documents appear.
            • **`openSearch.alertTrigger`** — trigger: fires when hit count exceeds a threshold.

            Connection: `url`, `authenticationType` (Basic/ApiKey/Bearer/AwsSigV4), credentials, optional AWS region/keys.
            Cloud-compatible. Find nodes under **Data** and **Observability**.
            """,
            [
                "What is Elasticsearch?",
                "What is Kafka?",
                "What components are available?",
            ]
        ),

        new(
            [
                "can bus",
                "canbus",
                "socketcan",
                "vcan",
                "can frame",
                "automotive",
                "vehicle bus",
                "engine rpm",
                "can id",
                "can message",
                "canBus.send",
                "canBus.receive",
                "canBus.messageReceived",
                "canBus.decode",
                "canBus.discoverDevices",
                "canBus.discoverInterfaces",
            ],
            """
            The **CAN Bus** connector (`canBus`) integrates with SocketCAN on Linux or in-process simulation on Windows — **on-prem only**:

            • **`canBus.send`** — transmit a CAN frame (`interface`, `id`, `dataHex`).
            • **`canBus.receive`** — wait for a frame with timeout and optional ID filters.
            • **`canBus.messageReceived`** — trigger: fires when a CAN frame is received on the bus.
            • **`canBus.encode`** / **`canBus.decode`** — encode/decode payload signals from a JSON schema.
            • **`canBus.discoverInterfaces`** / **`canBus.discoverDevices`** — list interfaces and passive-discover CAN IDs.

            Discovery protocol **canbus** finds nodes like Engine RPM (0x180), Vehicle Speed (0x200), Door Status (0x300).
            Built-in simulator injects demo ECU frames on `vcan0` when `CanBus:ForceSimulation=true`.
            **Heartbeat** (`CanBusReachabilityAdapter`): liveness = CAN traffic seen on the bus, not decoded signal values (RPM/speed/doors).
            **NodePalette**, **WorkflowWizard**, **AI Assistant** (slots + graph builder), and templates **#225** / **#226** are integrated.
            Templates: *CAN Engine RPM Alert → Slack*, *CAN Door Status → Log*.
            """,
            [
                "What is Modbus?",
                "What is BACnet?",
                "What components are available?",
            ]
        ),

        new(
            [
                "kafka",
                "apache kafka",
                "kafka connector",
                "confluent",
                "event streaming",
                "produce message",
                "consume message",
                "create topic",
                "message broker",
                "kafka.produce",
                "kafka.consume",
                "kafka.createTopic",
                "trigger.kafka",
                "lorawan.decode",
                "lorawan.downlink",
                "trigger.lorawan",
            ],
            """
            The **Apache Kafka** connector integrates with Kafka clusters via Confluent.Kafka:

            • **`kafka.produce`** — publishes a message to a topic (`bootstrapServers`, `topic`, `key`, `value`).
            • **`kafka.consume`** — consumes one message from a topic with timeout (`topic`, `groupId`, `timeoutMs`).
            • **`kafka.createTopic`** — creates a topic with partition/replication settings.
            • **`trigger.kafka`** — fires when a message arrives on a subscribed topic (on-prem / local broker).

            Cloud-compatible for produce/consume/create when the broker is reachable. Find nodes under **Network & Integration**.
            """,
            [
                "What is MQTT?",
                "What is Redis?",
                "What components are available?",
            ]
        ),

        new(
            [
                "rabbitmq",
                "rabbit mq",
                "amqp",
                "message queue",
                "message broker",
                "rabbitmq.publish",
                "rabbitmq.consume",
                "trigger.rabbitmq",
            ],
            """
            The **RabbitMQ** connector integrates with AMQP 0-9-1 brokers via RabbitMQ.Client:

            • **`rabbitmq.publish`** — publishes a message to an exchange with a routing key (`host`, `exchange`, `routingKey`, `message`).
            • **`rabbitmq.consume`** — reads one pending message from a queue via basic.get (`queue`, `autoAck`).
            • **`trigger.rabbitmq`** — fires when a message arrives on a subscribed queue (on-prem / local broker).

            Cloud-compatible for publish/consume when the broker is reachable. Find nodes under **Network & Integration**.
            """,
            [
                "What is Kafka?",
                "What is MQTT?",
                "What components are available?",
            ]
        ),

        new(
            [
                "websocket",
                "websocket client",
                "ws client",
                "wss",
                "live feed",
                "websocket stream",
                "ws send",
                "ws fetch",
                "wsClient",
                "wsClient.sendMessage",
                "wsClient.fetchMessages",
                "binance websocket",
            ],
            """
            The **WebSocket Client** connector opens a connection, performs work, then closes:

            • **`wsClient.sendMessage`** — connects, sends a text/JSON message, optionally waits for one reply, then disconnects.
              Settings: `url` (wss://…), `message`, `headersJson`, `waitForReply`, `replyTimeoutMs`.
              Outputs: `ok`, `reply`, `durationMs`.

            • **`wsClient.fetchMessages`** — connects, sends an optional subscribe payload, collects messages until `maxMessages` or `timeoutMs`, then disconnects.
              Settings: `url`, `subscribePayload`, `maxMessages`, `timeoutMs`, `messageFilter` (regex), `headersJson`.
              Outputs: `ok`, `messages`, `count`, `durationMs`.

            Cloud-compatible. Find it in the palette under **Network & Integration**.
            """,
            [
                "What is MQTT?",
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "csv cloud",
                "parse csv stream",
                "generate csv",
                "pipeline csv",
                "csv to rows",
            ],
            """
            The **CSV (Cloud)** connector (`csvCloud`) parses or generates CSV in the pipeline — no local disk:

            • **`csvCloud.parse`** — CSV text → `rows[]`.
            • **`csvCloud.generate`** — `rows[]` → CSV text in `content`.

            Settings: `content`, `delimiter`, `hasHeaderRow`, `headers`.

            Typical workflow: Webhook CSV body → Parse Stream → Transform → Generate → Slack.
            """,
            [
                "What is CSV on-prem?",
                "What is Excel cloud?",
                "What components are available?",
            ]
        ),

        new(
            [
                "csv on prem",
                "parse csv file",
                "write csv file",
                "local csv",
                "save csv file",
            ],
            """
            The **CSV (On-Prem)** connector (`csv`) adds local file I/O:

            • **`csv.parse`** / **`csv.generate`** — stream CSV in the pipeline.
            • **`csv.parseFile`** — read `.csv` from disk → rows.
            • **`csv.writeFile`** — write CSV text to disk.

            On-prem only. Use **csvCloud** in Dalsavik Cloud studio.
            """,
            [
                "What is csvCloud?",
                "What is File System?",
                "How to export a runtime agent?",
            ]
        ),

        new(
            [
                "excel cloud",
                "parse xlsx stream",
                "generate excel",
                "pipeline xlsx",
                "excel to rows",
            ],
            """
            The **Excel (Cloud)** connector (`excelCloud`) parses or generates `.xlsx` in the pipeline:

            • **`excelCloud.parse`** — base64 .xlsx → `rows[]` (Sheet1).
            • **`excelCloud.generate`** — `rows[]` → base64 .xlsx in `content`.

            Typical workflow: HTTP API → Parse Excel Stream → Transform → Generate → Email attachment flow.
            """,
            [
                "What is Excel on-prem?",
                "What is CSV cloud?",
                "What components are available?",
            ]
        ),

        new(
            [
                "excel on prem",
                "parse xlsx file",
                "write excel file",
                "local xlsx",
                "save excel file",
            ],
            """
            The **Excel (On-Prem)** connector (`excel`) adds local workbook I/O:

            • **`excel.parse`** / **`excel.generate`** — stream base64 .xlsx in the pipeline.
            • **`excel.parseFile`** — read `.xlsx` from disk → rows.
            • **`excel.writeFile`** — write base64 .xlsx to disk.

            On-prem only. Use **excelCloud** in cloud studio.
            """,
            [
                "What is excelCloud?",
                "What is File System?",
                "How to export a runtime agent?",
            ]
        ),

        new(
            [
                "spreadsheet",
                "read excel",
                "write csv",
                "append row",
                "query spreadsheet",
            ],
            """
            The **Spreadsheet** connector (legacy, on-prem) handles file-centric Excel/CSV workflows:

            • **`spreadsheet.readSpreadsheet`** — read file with sheet/range options.
            • **`spreadsheet.writeSpreadsheet`** — write rows to file.
            • **`spreadsheet.appendRow`** — append one row.
            • **`spreadsheet.querySpreadsheet`** — filter rows by column value.

            For new pipeline ETL prefer **csvCloud** / **excelCloud** (cloud) or **csv** / **excel** (on-prem).
            """,
            [
                "What is csvCloud?",
                "What is File System?",
                "What components are available?",
            ]
        ),

        new(
            [
                "aws",
                "amazon web services",
                "s3",
                "sns",
                "sqs",
                "lambda",
                "aws connector",
                "s3 put object",
                "sns publish",
                "sqs send message",
                "lambda invoke",
                "upload to s3",
                "queue message aws",
                "invoke lambda function",
            ],
            """
            The **AWS** connector (`aws`) integrates with Amazon Web Services — **cloud-compatible**:

            • **`aws.s3PutObject`** — uploads content to an S3 bucket. Settings: `region`, `bucketName`, `key`, `content`, optional `accessKeyId`/`secretAccessKey` (falls back to IAM role / default credential chain).

            • **`aws.snsPublish`** — publishes a message to an SNS topic. Settings: `region`, `topicArn`, `message`, optional `subject`.

            • **`aws.sqsSendMessage`** — sends a message to an SQS queue. Settings: `region`, `queueUrl`, `message`, optional `delaySeconds`.

            • **`aws.lambdaInvoke`** — invokes a Lambda function. Settings: `region`, `functionName`, `payload` (JSON), `invocationType` (`RequestResponse` or `Event`).

            Credentials are optional when running on EC2/ECS/Lambda with an IAM role. Use secret fields in the node inspector for access keys.

            Typical workflows: Webhook → Lambda Invoke; Cron → HTTP → S3 Put Object; threshold alert → SNS Publish.

            Built-in templates: *Webhook → Lambda Invoke → Log*, *HTTP Export → S3 Put Object*, *Webhook → SNS Publish*, *Manual → SQS Send Message*.
            """,
            [
                "What is Cloud Storage?",
                "What is Slack?",
                "What components are available?",
            ]
        ),

        new(
            [
                "pdf",
                "pdf generator",
                "generate pdf",
                "pdf connector",
                "pdf node",
                "fill pdf template",
                "merge pdf",
            ],
            """
            The **PDF Generator** connector creates and manipulates PDF documents:

            • **`pdf.generate`** — generates a PDF from HTML/template.
            • **`pdf.fillTemplate`** — fills a PDF form template with data.
            • **`pdf.merge`** — merges multiple PDFs into one.
            • **`pdf.convert`** — converts a document to PDF.
            • **`pdf.extractText`** — extracts plain text from PDF files with a text layer (digital invoices).

            Settings: `templatePath`, `data` (JSON), `outputPath`, `filePath` (for extractText).

            **Invoice pipeline pattern:** `trigger.fileChanged` or `trigger.emailReceived` → switch PDF/image → `pdf.extractText` or `vision.ocr` → `fieldExtractor` → `databaseWrite`.
            Built-in templates: **#227** (folder watch), **#233** (IMAP email attachments).
            """,
            [
                "What is File System?",
                "What components are available?",
            ]
        ),

        new(
            [
                "cloud storage",
                "s3",
                "azure blob",
                "gcs",
                "file storage",
                "upload file",
                "download file",
                "cloud storage connector",
            ],
            """
            The **File Storage** connector works with cloud storage providers:

            • **`cloudStorage.upload`** — uploads a file to cloud storage.
            • **`cloudStorage.download`** — downloads a file from cloud storage.
            • **`cloudStorage.list`** — lists files in a bucket/container.
            • **`cloudStorage.delete`** — deletes a file from cloud storage.

            Supports local, S3, Azure Blob, and GCS. Settings: `provider`, `bucket`, `path`, `credentials`.
            """,
            [
                "What is SFTP?",
                "What components are available?",
            ]
        ),

        new(
            [
                "shopify",
                "woocommerce",
                "wordpress",
                "ecommerce",
                "e-commerce",
                "product catalog",
                "magento",
                "prestashop",
                "opencart",
            ],
            """
            The **E-Commerce** connectors integrate with online store platforms:

            • **Shopify** — manage products, orders, inventory, customers.
            • **WordPress** — create/update posts, pages, custom fields.
            • **WooCommerce/Magento/PrestaShop/OpenCart** — via the general ecommerce connector.
            • **Product Catalog** — unified product listing across platforms.

            Settings: `platform`, `apiUrl`, `apiKey`, `action` (getProducts/createOrder/updateInventory).
            """,
            [
                "What is HTTP Request?",
                "What components are available?",
            ]
        ),

        new(
            [
                "calendar",
                "calendar connector",
                "google calendar",
                "microsoft 365",
                "create event",
                "calendar node",
            ],
            """
            The **Calendar** connector manages events across providers:

            • **`calendar.createEvent`** / **`calendar.getEvents`** / **`calendar.updateEvent`** / **`calendar.deleteEvent`**

            Supports Microsoft 365 and Google Calendar. Settings: `provider`, `calendarId`, `title`, `startTime`, `endTime`, `attendees`.
            Built-in templates: **Meeting Scheduler**, **Daily Schedule Report**, **Calendar Event with Approval**.
            """,
            [
                "What components are available?",
            ]
        ),

        new(
            [
                "smart lock",
                "thermostat",
                "energy meter",
                "booking",
                "hospitality",
                "hotel automation",
                "guest room",
                "check-in",
            ],
            """
            The **Hospitality** connectors automate hotel/property operations:

            • **Smart Lock** — lock/unlock doors, generate guest codes. Settings: `lockId`, `action`, `code`.
            • **Thermostat** — read/set temperature, schedule. Settings: `deviceId`, `setpoint`, `mode`.
            • **Energy Meter** — read energy consumption. Settings: `meterId`, `period`.
            • **Booking Integration** — sync reservations, check-in/out.
            • **Hospitality Sensors** — room occupancy, door, window, smoke sensors.
            """,
            [
                "What components are available?",
            ]
        ),

        new(
            [
                "what is dry run",
                "what is dry-run",
                "how does dry run work",
                "dry run mode",
                "dry run explained",
                "difference between run and dry run",
                "dry run vs run",
            ],
            """
            **Dry-Run mode** simulates complete workflow execution **without any real-world side effects**.

            **What is suppressed:**
            • HTTP requests, MQTT, IoT Hub, Email, Google Docs, Weather API
            • Device commands (Zigbee, Z-Wave, Matter, BLE)
            • File system writes (Data Logger, Write File)
            • Delays (return immediately)

            **What is preserved (real execution):**
            • Execution order and topological routing
            • Condition, Switch, Transform, Threshold logic
            • Approval and arm gates · Device health guards

            Every simulated output includes `__dryRun: true`. Dry-Run runs appear in Run History tagged `[DRY-RUN]`.

            Activate via the **⚗️** toolbar button, or type *"dry-run this workflow"* to trigger it from here.
            """,
            [
                "How to run a workflow?",
                "What is Run History?",
                "What is SubWorkflow?",
            ]
        ),

        new(
            [
                "ldap",
                "openldap",
                "ldap connector",
                "active directory",
                "ad connector",
                "gmail connector",
                "yahoo mail",
                "outlook connector",
                "icloud mail",
                "generic email",
            ],
            """
            **Directory connectors (on-prem):** `ldap` supports OpenLDAP and compatible directories for search, authentication, entry/group management, and the `LdapEntryChangedTrigger` polling `modifyTimestamp`. `activeDirectory` supports Microsoft AD user/group search and management plus user/group change triggers polling `whenChanged`. Both require network access from an API host or Runtime Agent and are not cloud-compatible.

            **Email provider connectors:** `gmailInbound`/`gmailOutbound`, `yahooInbound`/`yahooOutbound`, `outlookInbound`/`outlookOutbound`, `iCloudInbound`/`iCloudOutbound`, and `genericInbound`/`genericOutbound` are palette nodes for reading and sending provider mail. Generic Email supports custom IMAP, POP3, and SMTP endpoints; Outlook supports Microsoft Graph or IMAP/SMTP.

            These are complementary to the existing **Email Received** Jobs-panel trigger (`trigger.emailReceived` / `EmailReceivedTrigger`), which polls an IMAP inbox to start a workflow and remains available for existing templates.
            """,
            [
                "What triggers are available?",
                "How do I use secrets?",
                "What is EmailReceivedTrigger?",
            ]
        ),

        new(
            [
                "what triggers",
                "available triggers",
                "webhook trigger",
                "mqtt trigger",
                "device health trigger",
                "cron trigger",
                "how to trigger",
                "trigger types",
                "how do triggers work",
            ],
            """
            Dalsavik supports many background trigger types:

            | Trigger | How it starts |
            |---|---|
            | **CronTrigger** | Runs on a cron schedule (e.g. every hour) |
            | **WebhookTrigger** | Starts when an external HTTP POST is received |
            | **MqttEventTrigger** | Starts when a message arrives on a configured MQTT topic |
            | **KafkaEventTrigger** | Starts when a message arrives on a configured Kafka topic |
            | **ElasticsearchScheduleSearch** | Runs an Elasticsearch query on an interval and emits matches |
            | **ElasticsearchNewDocument** | Fires when new documents appear in a monitored index |
            | **OpenSearchScheduleSearch** | Runs an OpenSearch query on an interval and emits matches |
            | **OpenSearchNewDocuments** | Fires when new documents appear in a monitored OpenSearch index |
            | **OpenSearchAlertTrigger** | Fires when OpenSearch query hit count exceeds a threshold |
            | **CanBusMessageReceived** | Fires when a CAN frame is received on a configured interface (on-prem) |
            | **LoRaWanEventTrigger** | Starts when a TTN/ChirpStack uplink arrives on MQTT integration topics |
            | **RabbitMqEventTrigger** | Starts when a message arrives on a configured RabbitMQ queue |
            | **GrpcStreamEventTrigger** | Starts when a message arrives on a gRPC server stream |
            | **FileChangedTrigger** | Starts when a file is created or changed in a watched folder (on-prem only) |
            | **EmailReceivedTrigger** | Starts when a new email arrives in an IMAP inbox (polls on an interval) |
            | **GpioEdgeTrigger** | Starts when a GPIO pin transitions on edge hardware (on-prem, Linux/RPi) |
            | **OnDeviceHealthTrigger** | Starts when a device changes health status (e.g. goes offline) |

            Set the trigger by adding the corresponding node to your workflow canvas, or configure it in the **Schedule** sub-tab of the **Activity** panel.
            """,
            [
                "How to schedule a workflow?",
                "What is MQTT?",
                "What is Device Health?",
                "What is EmailReceivedTrigger?",
            ]
        ),

        new(
            [
                "dlq",
                "dead letter",
                "dead-letter",
                "failed runs",
                "replay",
                "retry failed",
                "jobs failed",
                "dead lettered",
                "reprocess payload",
            ],
            """
            When a workflow step fails after all automatic retries, the run is **DeadLettered** and appears in **Activity → Failed**.

            **Automatic retries:** Configure in **Activity → Schedule** when activating a trigger — preset (3× or 5×) or custom `maxAttempts` / `baseDelaySeconds` in the execution policy.

            **Replay:** Open **Activity → Failed**, click **Replay** on a DLQ entry. The engine re-submits the original `triggerPayload` with the saved execution policy.

            **API:** `POST /api/workflows/{id}/dlq/{dlqId}/replay`

            Reference templates: **#228** (resilient webhook + error branch), **#232** (DLQ recovery guide).
            """,
            [
                "How to schedule a workflow?",
                "What triggers are available?",
                "What is Resilient Webhook?",
            ]
        ),

        new(
            [
                "sms",
                "sms alert",
                "twilio",
                "vonage",
                "text message",
                "send sms",
                "push notification",
                "fcm",
                "firebase push",
                "mobile alert",
            ],
            """
            The **Automation** connector includes outbound alert actions:

            • **`automation.smsAlert`** — sends SMS via **Twilio** or **Vonage**. Settings: `provider`, `to`, `from`, `message` (supports `{{field}}`), `accountSid`, `authToken`. Security: **Dangerous** (requires approval).

            • **`automation.pushNotification`** — sends push via **Firebase Cloud Messaging (FCM)**. Settings: `serverKey`, `deviceToken` or `topic`, `title`, `body`, optional `data` JSON.

            Typical pattern: Cron or Webhook → HTTP health check → Condition (failure) → SMS/Push.
            Built-in template: **#234 Scheduled Endpoint Monitor — SMS Alert**.
            """,
            [
                "What is Notification?",
                "What is Slack?",
                "What components are available?",
            ]
        ),

        new(
            [
                "invoice inbox",
                "invoice email",
                "process invoice",
                "invoice ocr",
                "invoice pdf",
                "email invoice",
                "imap invoice",
                "factura",
            ],
            """
            Prefer **Memory Vault** (one block) over Vision OCR + fieldExtractor stacks:

            **Start here (#255 Extract Invoice from Folder):** `trigger.fileChanged` → **`memoryVault.chat`** (save + OCR + fields) → notify. Set the inbox folder only — each new file is passed automatically.

            **Email (#261 Invoice Desk):** `trigger.emailReceived` → Memory Vault → notify.

            **Generic folder (#254)** / **Webhook (#258):** same pattern — file always from upstream, never typed on Memory Vault.

            Ask only after documents exist (#259). Reminders: #257 create / #256 due poll.

            Legacy templates (#227/#233) still use `pdf.extractText` / `vision.ocr` + `fieldExtractor` — use only if you need that older stack.
            """,
            [
                "What is Memory Vault?",
                "Find Memory Vault template",
                "What triggers are available?",
            ]
        ),

        new(
            [
                "fieldpath",
                "field path",
                "what is fieldpath",
                "how to set fieldpath",
                "output schema",
                "available outputs",
                "upstream outputs",
                "how to use outputs",
                "output field picker",
            ],
            """
            **fieldPath** is a dot-notation path to a field in the upstream node's output (e.g. `weather.temperature`, `body.sensor.value`, `ok`).

            **How to set it:**
            1. Click a node that uses `fieldPath` (Condition, Transform, Threshold, Switch).
            2. In the **Inspector**, the fieldPath input shows a smart dropdown listing all outputs available from upstream nodes.
            3. Select a field from the dropdown — type badge shows the field's data type.
            4. Or click **✏ Type** to enter a path manually.

            The **📤 Available Outputs** section below the settings lists all outputs from the selected node with their types and descriptions.
            """,
            [
                "What is Condition?",
                "What is Transform?",
                "What outputs does HTTP Request produce?",
            ]
        ),

        new(
            [
                "validate workflow",
                "how to validate",
                "validation failed",
                "schema validation",
                "what does validate do",
                "workflow validation",
                "validate button",
            ],
            """
            The **Validate** button in the toolbar checks your workflow for errors:

            • JSON schema correctness
            • All required node settings are present
            • Edge connections are valid
            • Dangerous nodes are identified (shown in Safety Checklist)

            After successful validation the workflow moves to **Validated** state. You must then go through **Approve** and **Activate** before it can run.

            The **Safety Checklist** appears automatically before activation, listing all risks and requiring explicit operator confirmation.
            """,
            [
                "How does the lifecycle work?",
                "What is the Safety Checklist?",
                "How to activate a workflow?",
            ]
        ),

        new(
            [
                "what can you do",
                "how can you help",
                "help me",
                "what is dalsavik",
                "assistant capabilities",
                "what are you",
            ],
            """
            I'm the **Dalsavik Workflow Assistant** (v2.5).

            I can help you:
            • **Build workflows** — describe what you want to automate in plain language
            • **Run or Dry-Run** — type *"run this workflow"* or *"dry-run this workflow"*
            • **Understand components** — ask about any node (Condition, Transform, MQTT, etc.)
            • **Learn the platform** — lifecycle, roles, templates, export, scheduling, triggers
            • **Navigate the UI** — find panels, tabs, buttons, and controls
            • **Troubleshoot** — installer, runtime, device discovery

            I only *advise and assist* — I cannot change data directly except for starting a Run or Dry-Run on the current workflow when you confirm.
            """,
            [
                "Build a workflow for me",
                "Show me a template",
                "What components are available?",
                "How to run a workflow?",
            ]
        ),

        // ── Custom Component creation ────────────────────────────────────────
        new(
            [
                "custom component",
                "create custom component",
                "create a component",
                "custom connector",
                "custom node",
                "plugin component",
                "build a component",
                "make a component",
                "how to create a connector",
                "write a connector",
                "write a component",
                "custom plugin",
                "extend dalsavik",
                "add my own node",
                "create my own component",
            ],
            """
            **Creating a custom component (plugin)** requires two C# classes:

            **1. Connector Definition** — describes the component in the UI palette:
            ```csharp
            // MyCustomConnectorDefinition.cs
            using Dalsavik.Core.Connectors;

            public class MyCustomConnectorDefinition : DeviceConnectorDefinition
            {
                // Unique ID — used in workflow JSON
                public override string ConnectorId => "myCustom";
                // Display name in the palette
                public override string DisplayName => "My Custom";
                // Emoji or symbol for the node header
                public override string Icon        => "⚡";
                // Header colour (hex)
                public override string Color       => "#8b5cf6";
                public override string Description => "My custom component.";

                public override IReadOnlyList<CapabilityContract>
                    Capabilities => [
                    new()
                    {
                        CapabilityId  = "doSomething",
                        DisplayName   = "Do Something",
                        Icon          = "⚡",
                        Color         = "#8b5cf6",
                        Category      = "action",
                        HasInput      = true,
                        HasOutput     = true,
                        SecurityLevel = SecurityLevel.Safe,
                        // Settings shown in Inspector
                        Settings = [
                            new() { Name = "myParam",
                                    Label = "My Parameter",
                                    Type = "text",
                                    Required = true,
                                    Placeholder = "Enter value" },
                        ],
                    },
                ];
            }
            ```

            **2. Executor** — runs when the node executes:
            ```csharp
            // MyCustomExecutor.cs
            using Dalsavik.Core.Connectors;
            using CoreCtx = Dalsavik.Core.Engine.ExecutionContext;

            public class MyCustomExecutor : ICapabilityExecutor
            {
                // Must match ConnectorDefinition.ConnectorId
                public string ConnectorId  => "myCustom";
                // Must match CapabilityContract.CapabilityId
                public string CapabilityId => "doSomething";

                public async Task<StepOutcome> ExecuteAsync(
                    NodeInstance node,
                    DeviceInstance device,
                    CoreCtx context,
                    CancellationToken ct)
                {
                    // Read settings from the Inspector
                    var myParam = node.Settings
                        .GetValueOrDefault("myParam", "")
                        ?.ToString() ?? "";

                    // Skip real work in Dry-Run mode
                    if (context.DryRun)
                        return StepOutcome.Ok(
                            node.NodeId, node.NodeType,
                            node.Title,
                            new { myParam, __dryRun = true });

                    // --- Your logic here ---
                    var result = $"Processed: {myParam}";

                    return StepOutcome.Ok(
                        node.NodeId, node.NodeType,
                        node.Title,
                        new { result });
                }
            }
            ```

            **Deploy:**
            1. Create a Class Library project referencing `Dalsavik.Core`.
            2. Implement `DeviceConnectorDefinition` + `CapabilityExecutor` (matching ConnectorId/CapabilityId).
            3. Build the DLL and drop it into `plugins/custom/`.
            4. Restart the server — plugins load at startup only (no hot reload).
            5. Nodes appear under **Custom** in the palette; bundled automatically in runtime export.

            **Sample project:** [Dalsavik.CustomComponent](https://github.com/dalsavik-dev/custom-component/tree/main/Dalsavik.CustomComponent) — Hello World, Text Transform, Number Check.

            Wiki: `/wiki/custom-components`.
            """,
            [
                "What components are available?",
                "How to create a workflow?",
                "What is the plugin system?",
            ]
        ),

        new(
            [
                "text classify",
                "text classification",
                "classify text",
                "ai classify",
                "classify node",
                "ai text classify",
                "label text",
            ],
            """
            The **AI Text Classification** node classifies text into predefined labels:

            • **text** — the input text to classify (supports `{{field}}` placeholders).
            • **labels** — comma-separated list of possible labels (e.g. `positive, negative, neutral`).
            • **provider** / **apiKey** / **model** / **baseUrl** — LLM provider settings.

            **Outputs:** `label` (predicted label) · `confidence` · `allScores`.
            """,
            [
                "What is LLM Call?",
                "What is AI Agent?",
                "What components are available?",
            ]
        ),

        new(
            [
                "summarize",
                "ai summarize",
                "summarize text",
                "text summarization",
                "summarize node",
                "tldr",
                "shorten text",
            ],
            """
            The **AI Summarize** node condenses text into a shorter summary:

            • **text** — the input text to summarize (supports `{{field}}` placeholders).
            • **maxLength** — approximate desired summary length.
            • **provider** / **apiKey** / **model** / **baseUrl** — LLM provider settings.

            **Outputs:** `summary` · `originalLength` · `summaryLength`.
            """,
            [
                "What is LLM Call?",
                "What is AI Text Classification?",
                "What components are available?",
            ]
        ),

        new(
            [
                "extract",
                "ai extract",
                "extract fields",
                "structured extraction",
                "extract node",
                "extract data from text",
                "field extraction",
            ],
            """
            The **AI Extract** node extracts structured fields from unstructured text:

            • **text** — the input text to extract from (supports `{{field}}` placeholders).
            • **fields** — comma-separated list of fields to extract (e.g. `name, email, phone`).
            • **provider** / **apiKey** / **model** / **baseUrl** — LLM provider settings.

            **Outputs:** `extracted` (JSON object with field values) · `confidence`.
            """,
            [
                "What is LLM Call?",
                "What is Transform?",
                "What components are available?",
            ]
        ),

        new(
            [
                "ai generate",
                "generate text",
                "text generation",
                "generate node",
                "ai text generate",
                "generate content",
            ],
            """
            The **AI Generate** node creates text from a template prompt:

            • **prompt** — the generation prompt with `{{field}}` placeholders.
            • **temperature** — creativity (0.0 = deterministic, 1.0 = creative).
            • **maxTokens** — max output length.
            • **provider** / **apiKey** / **model** / **baseUrl** — LLM provider settings.

            **Outputs:** `text` (generated content) · `tokensUsed`.
            """,
            [
                "What is LLM Call?",
                "What is AI Summarize?",
                "What components are available?",
            ]
        ),

        new(
            [
                "image analyze",
                "ai image analyze",
                "image analysis",
                "analyze image",
                "image recognition",
                "ai vision",
                "describe image",
            ],
            """
            The **AI Image Analyze** node analyzes images using a vision-capable LLM:

            • **imagePath** — path to the image file.
            • **prompt** — what to analyze (e.g. `Describe what you see`, `Count the objects`).
            • **provider** / **apiKey** / **model** / **baseUrl** — must use a vision model (e.g. GPT-4o, LLaVA).

            **Outputs:** `analysis` (text description) · `tokensUsed`.

            For pure text extraction (OCR), use the **Vision: OCR** node instead.
            """,
            [
                "What is Vision OCR?",
                "What is LLM Call?",
                "What components are available?",
            ]
        ),

        new(
            [
                "mcp tools",
                "mcp tool discovery",
                "list mcp tools",
                "discover mcp tools",
                "what is mcp tools",
                "mcp tools node",
                "mcp server tools",
            ],
            """
            The **MCP Tools** node connects to an MCP server and lists all available tools:

            • **mcpTransport** — `stdio` (spawn a process) or `sse` (HTTP Server-Sent Events).
            • **mcpCommand** — the command to launch the MCP server (stdio transport, e.g. `npx`).
            • **mcpArgs** — arguments passed to the command (e.g. `@modelcontextprotocol/server-filesystem /tmp`).
            • **mcpSseUrl** — server URL for SSE transport.

            **Outputs:** `tools` (array of `{ name, description, inputSchema }`) · `serverName` · `serverVersion` · `toolCount`.

            Use this for tool discovery before building an AI Agent or selecting specific MCP tools to call.
            """,
            [
                "What is MCP Tool?",
                "What is AI Agent?",
                "What components are available?",
            ]
        ),

        new(
            [
                "mcp tool",
                "call mcp tool",
                "invoke mcp tool",
                "execute mcp tool",
                "mcp tool node",
                "single mcp tool",
                "run mcp tool",
            ],
            """
            The **MCP Tool** node calls a specific tool on an MCP server:

            • **toolName** — the name of the tool to call (e.g. `read_file`, `search`).
            • **toolArguments** — JSON arguments with `{{field}}` placeholder support.
            • **mcpTransport** / **mcpCommand** / **mcpSseUrl** — MCP server connection settings.

            **Security level: Dangerous** — requires operator approval before execution.

            **Outputs:** `result` (tool response) · `toolName` · `serverName`.

            In **Dry-Run mode**, no MCP call is made — returns `{ result: '[dry-run]', __dryRun: true }`.
            """,
            [
                "What is MCP Tools?",
                "What is AI Agent?",
                "What is MCP Resource?",
            ]
        ),

        new(
            [
                "mcp resource",
                "read mcp resource",
                "mcp resource node",
                "mcp resource uri",
                "get mcp resource",
            ],
            """
            The **MCP Resource** node reads a resource from an MCP server by URI:

            • **resourceUri** — the resource URI to read (e.g. `file:///path/to/file`).
            • **mcpTransport** / **mcpCommand** / **mcpSseUrl** — MCP server connection settings.

            **Outputs:** `resource` (resource content) · `resourceUri` · `serverName`.

            Use this to read data (files, database records, configs) exposed by an MCP server.
            """,
            [
                "What is MCP Tool?",
                "What is MCP Tools?",
                "What components are available?",
            ]
        ),

        new(
            [
                "local llm",
                "llm local",
                "ollama",
                "ollama generate",
                "llmLocal.generate",
                "local language model",
                "on-prem llm",
                "lm studio",
                "vllm local",
            ],
            """
            **On-premises / runtime only** — not available in Dalsavik Cloud. Requires a model server (Ollama, LM Studio, vLLM) on your local network.

            The **Local LLM** node calls an **Ollama-compatible** HTTP API (default `http://localhost:11434`):

            • **endpoint** — base URL of the model server.
            • **model** — model name (e.g. `llama3`, `mistral`, `phi3`).
            • **prompt** — user prompt; supports pipeline input.
            • **systemPrompt** — optional system instruction.
            • **temperature** / **maxTokens** — generation controls.

            **Outputs:** `response` (generated text) · `model` · `ok`.

            **On-premises only** — no cloud API key required. Works in exported runtime agents on the same network as Ollama.

            For OpenAI/Azure/cloud APIs use **LLM Call** (`ai.llmCall`) instead.
            """,
            [
                "What is LLM Call?",
                "What is AI Agent?",
                "How to export a runtime agent?",
            ]
        ),

        new(
            [
                "llm call",
                "llm node",
                "llm call node",
                "generic llm",
                "language model call",
                "openai call",
                "call llm",
                "llm prompt",
                "llm api call",
            ],
            """
            The **LLM Call** node sends a prompt to any OpenAI-compatible LLM API:

            • **systemPrompt** — system message setting the LLM's behavior.
            • **userPrompt** — user prompt with `{{field}}` placeholders for dynamic content.
            • **temperature** — creativity (0.0 = deterministic, 1.0 = creative). Default: 0.7.
            • **maxTokens** — max response length. Default: 1024.
            • **responseFormat** — `text` or `json` (attempts JSON parsing).
            • **provider** / **apiKey** / **model** / **baseUrl** — LLM provider settings.

            **Outputs:** `text` (or parsed JSON) · `tokensUsed` · `model`.

            Supports OpenAI, Azure OpenAI, Ollama, and any OpenAI-compatible endpoint.
            """,
            [
                "What is AI Agent?",
                "What is MCP Tool?",
                "What components are available?",
            ]
        ),

        new(
            [
                "ai agent",
                "ai agent node",
                "autonomous agent",
                "agent loop",
                "ai agent with tools",
                "agent with mcp",
                "agentic workflow",
                "autonomous ai",
                "tool calling agent",
            ],
            """
            The **AI Agent** node runs an autonomous loop: LLM discovers MCP tools, reasons, calls them, repeats:

            1. Connects to an MCP server and discovers available tools.
            2. Sends tool definitions to the LLM using OpenAI function calling format.
            3. LLM decides which tool to call (or returns a final answer).
            4. Tool result is fed back to the LLM.
            5. Repeats until a final answer or **maxIterations** is reached.

            **Settings:** systemPrompt, userGoal, MCP transport settings, LLM provider settings, maxIterations (default 10, hard cap 50).

            **Security level: Dangerous** — requires operator approval.

            **Outputs:** `answer` · `reasoning[]` · `iterationsUsed` · `tokensUsed` · `toolCalls[]`.
            """,
            [
                "What is MCP Tool?",
                "What is LLM Call?",
                "What components are available?",
            ]
        ),

        new(
            [
                "what is mcp",
                "mcp protocol",
                "model context protocol",
                "mcp explained",
                "mcp server",
                "mcp transport",
                "stdio transport",
                "sse transport",
            ],
            """
            **MCP (Model Context Protocol)** connects AI workflows to external tools and data:

            • **Tools** — functions the AI can call (read_file, search, etc.).
            • **Resources** — data sources (files, configs, records).
            • **Transports:**
              - **stdio** — spawns a local process (`npx @modelcontextprotocol/...`). **On-premises / runtime only.**
              - **sse** — HTTP POST to a remote MCP URL. **Cloud + on-prem.**

            Dalsavik nodes: **MCP Tools** (discover), **MCP Tool** (call), **MCP Resource** (read), **AI Agent** (autonomous loop).

            Templates: stdio pipelines are **On-prem**; SSE templates work in **Cloud Admin**.
            """,
            [
                "What is MCP Tools?",
                "What is AI Agent?",
                "What works in cloud mode?",
            ]
        ),

        new(
            [
                "ssh command",
                "ssh connector",
                "ssh node",
                "remote command",
                "ssh execute",
                "run command on server",
                "remote shell",
                "ssh into server",
            ],
            """
            The **SSH Command** node connects to a remote server via SSH and executes a command:

            • **host** — hostname or IP of the remote server.
            • **port** — SSH port (default: 22).
            • **username** / **password** — authentication credentials.
            • **command** — the shell command to execute (supports `{{field}}` placeholders).

            **Security level: Dangerous** — requires operator approval before execution.

            **Outputs:** `output` (stdout) · `error` (stderr) · `exitCode`.

            In **Dry-Run mode**, no SSH connection is made — returns `{ output: '[dry-run]', __dryRun: true }`.
            """,
            [
                "What is SFTP?",
                "What is Command Line?",
                "What components are available?",
            ]
        ),

        new(
            [
                "telegram",
                "telegram bot",
                "telegram connector",
                "telegram node",
                "send telegram message",
                "telegram notification",
                "telegram alert",
            ],
            """
            The **Telegram Send Message** node sends a message to a Telegram chat via a bot:

            • **botToken** — your Telegram Bot API token (from @BotFather).
            • **chatId** — the target chat/group/channel ID.
            • **message** — the text to send (supports `{{field}}` placeholders and Markdown).

            **Security level: Sensitive** — credentials are encrypted.

            **Outputs:** `messageId` · `chatId` · `ok`.

            In **Dry-Run mode**, no message is sent — returns simulated output with `__dryRun: true`.
            """,
            [
                "What is SSH Command?",
                "What is Notification?",
                "What components are available?",
            ]
        ),

        new(
            [
                "google sheets",
                "google sheets connector",
                "sheets read",
                "sheets append",
                "google spreadsheet",
                "read from sheets",
                "write to sheets",
                "sheets node",
            ],
            """
            The **Google Sheets** connector provides 2 capabilities:

            **Sheets Read** — reads data from a Google Sheets spreadsheet:
            • **spreadsheetId** — the spreadsheet ID (from the URL).
            • **range** — cell range (e.g. `Sheet1!A1:D10`).
            • **apiKey** — Google API key with Sheets API enabled.
            **Outputs:** `values` (2D array) · `range` · `rowCount`.

            **Sheets Append** — appends rows to a spreadsheet:
            • Same settings + **values** — JSON array of row arrays.
            **Outputs:** `updatedRange` · `updatedRows` · `spreadsheetId`.

            Both support `{{field}}` placeholders in all text settings.
            """,
            [
                "What is Database Write?",
                "What is Transform?",
                "What components are available?",
            ]
        ),

        new(
            [
                "jira",
                "jira connector",
                "jira issue",
                "create jira issue",
                "jira ticket",
                "jira node",
                "jira integration",
                "jira create",
            ],
            """
            The **Jira Create Issue** node creates a new issue in Jira:

            • **baseUrl** — your Jira Cloud URL (e.g. `https://your-org.atlassian.net`).
            • **email** — Atlassian account email.
            • **apiToken** — Atlassian API token.
            • **projectKey** — Jira project key (e.g. `OPS`, `DEV`).
            • **issueType** — `Task`, `Bug`, `Story`, etc.
            • **summary** — issue title (supports `{{field}}` placeholders).
            • **description** — issue description.

            **Security level: Sensitive** — credentials are encrypted.

            **Outputs:** `issueKey` (e.g. `OPS-42`) · `issueId` · `self` (API URL).

            Built-in templates: **#113** Error → Jira, **#240** Email → Jira.
            """,
            [
                "What is GitHub Issue?",
                "What is Azure DevOps?",
                "What components are available?",
            ]
        ),
        new(
            [
                "azure devops",
                "ado",
                "azure devops work item",
                "devops work item",
                "create work item ado",
            ],
            """
            The **Azure DevOps Create Work Item** node (`ticketing.azureDevOpsCreateWorkItem`) creates a work item via REST API:

            • **organization** · **project** · **personalAccessToken** (PAT with Work Items write scope)
            • **workItemType** — Task, Bug, User Story, Issue
            • **title** · **description** — support `{{field}}` placeholders

            **Outputs:** `id` · `url` · `title` · `ok`.

            Built-in templates: **#245** Email → Azure DevOps.
            """,
            [
                "What is Jira?",
                "What is Zendesk?",
                "What components are available?",
            ]
        ),
        new(
            [
                "zendesk",
                "zendesk ticket",
                "create zendesk ticket",
                "zendesk connector",
                "zendesk integration",
            ],
            """
            The **Zendesk Create Ticket** node (`ticketing.zendeskCreateTicket`) creates a support ticket:

            • **subdomain** — your Zendesk subdomain (e.g. `mycompany`)
            • **email** · **apiToken** — agent credentials
            • **subject** · **body** · **requesterEmail** · **priority** (`low`/`normal`/`high`/`urgent`)

            **Outputs:** `ticketId` · `url` · `subject` · `ok`.

            Built-in templates: **#243** Support AI Route, **#246** P1 Incident Escalation.
            """,
            [
                "What is ServiceNow?",
                "What is Jira?",
                "What components are available?",
            ]
        ),
        new(
            [
                "azure ad invite",
                "invite user azure",
                "okta create user",
                "identity provisioning",
                "onboarding azure ad",
                "okta user",
                "identity connector",
            ],
            """
            The **Identity** connector (`identity`) provisions accounts for HR onboarding:

            • **`identity.azureAdInviteUser`** — invites a user via Microsoft Graph (tenant ID, client ID/secret, email, display name). Requires app permission **User.Invite.All**.
            • **`identity.oktaCreateUser`** — creates a staged Okta user (domain, API token, email, first/last name).

            Both support `{{field}}` placeholders. Built-in template: **#98** Employee Onboarding (Azure AD invite after IT approval).
            """,
            [
                "What is Employee Onboarding?",
                "What is Approval?",
                "What components are available?",
            ]
        ),

        new(
            [
                "github issue",
                "github issues",
                "github connector",
                "create github issue",
                "github ticket",
                "github node",
                "github integration",
                "file github issue",
            ],
            """
            The **GitHub Create Issue** node creates a new issue on a GitHub repository:

            • **repo** — repository in `owner/repo` format.
            • **token** — GitHub personal access token with `repo` scope.
            • **title** — issue title (supports `{{field}}` placeholders).
            • **body** — issue description (Markdown supported).
            • **labels** — comma-separated labels (e.g. `bug,automated`).

            **Security level: Sensitive** — token is encrypted.

            **Outputs:** `issueNumber` · `issueUrl` · `issueId`.
            """,
            [
                "What is Jira?",
                "What is Telegram?",
                "What components are available?",
            ]
        ),

        new(
            [
                "wait for event",
                "waitforevent",
                "wait node",
                "pause workflow",
                "wait for callback",
                "external event",
                "event trigger mid-workflow",
                "suspend workflow",
                "await event",
            ],
            """
            The **Wait for Event** node pauses workflow execution until a named external event is received:

            • **eventName** — the name of the event to wait for (e.g. `payment_confirmed`, `job_completed`).

            **How it works:**
            1. When the engine reaches this node, the run enters **AwaitingEvent** state.
            2. The run is suspended (no resources consumed while waiting).
            3. When the matching event arrives via `ResumeWithEventAsync(runId, eventName, payload)`, the run resumes from this node.
            4. The event payload becomes the node's output.

            **Timeout:** Uses the same ApprovalTimeout mechanism — if the event doesn't arrive within the configured timeout, the run is aborted.

            Use this for webhook callbacks, human-in-the-loop steps, or inter-system coordination.
            """,
            [
                "What is Parallel Branch?",
                "What is Approval?",
                "What components are available?",
            ]
        ),

        new(
            [
                "parallel branch",
                "parallel execution",
                "parallel node",
                "parallel processing",
                "run in parallel",
                "concurrent branches",
                "fork join",
                "parallel merge",
                "parallel split",
                "parallel workflow",
            ],
            """
            The **Parallel Branch** node executes multiple downstream branches simultaneously:

            • **mergeStrategy** — how to combine results:
              - `merge` (default) — merge all branch outputs into a single object.
              - `firstSuccess` — return the first branch that succeeds.
              - `array` — return all outputs as an array.
            • **timeoutSeconds** — max time to wait for all branches (default: 60).

            **How it works:**
            1. Each outgoing edge from this node starts a parallel branch.
            2. All branches execute concurrently.
            3. Results are merged using the chosen strategy.

            Use this for parallel API calls, concurrent data processing, or fan-out / fan-in patterns.
            """,
            [
                "What is Wait for Event?",
                "What is ForEach?",
                "What components are available?",
            ]
        ),

    ];

    /// <summary>
    /// Returns a prepared answer when the message matches a known platform topic.
    /// Null when no entry fits — never guesses.
    /// </summary>
    public static KnowledgeAnswer? TryAnswer(string message, ContextHints? ctx, bool skipEncyclopedia = false)
    {
        // Lowercased once here because every literal in the later Contains tests is lowercase, and
        // string.Contains(string) compares ordinally and case-sensitively. The invariant culture
        // keeps the result independent of the server culture, for example the Turkish dotted and
        // dotless i. The helper predicates and TryAnswerActionIntent all take this lowered string.
        var lower = message.ToLowerInvariant();

        // This is the mode-specific password-reset check. Only these five phrases are tested here.
        // Variants such as "forgot my password" or "reset my password" skip this block and go
        // through the normal order, where the "forgot password" table row, which lists them, can
        // still answer. When ctx is null, neither inner branch returns, so the message also
        // continues down the normal path.
        if (lower.Contains("forgot password") || lower.Contains("reset password") ||
            lower.Contains("password reset") || lower.Contains("recover password") ||
            lower.Contains("lost password"))
        {
            // Cloud mode resets passwords by email, so recovery keys are not mentioned as an
            // option here.
            if (ctx?.IsCloud == true)
            {
                // The answer has no ActionIntent; it only tells the user where the reset link
                // starts. Because this returns before any command or build check, a message that
                // also contains a command, such as "forgot password, run this", still gets only
                // this answer.
                return new KnowledgeAnswer(
                    "On **Dalsavik Cloud**, reset your password by email:\n\n"
                    + "1. On the sign-in screen, click **Forgot password?**\n"
                    + "2. Enter your account email.\n"
                    + "3. Open the link in the email (valid 24 hours) and set a new password.\n\n"
                    + "Emergency recovery keys are **not** used in cloud mode.",
                    ["What if I did not receive the email?", "How do I change my password?"]);
            }

            // The test compares with false explicitly instead of using an else, so a missing
            // context does not get the on-prem text. Such messages fall through instead.
            if (ctx?.IsCloud == false)
            {
                // The on-prem studio has no email reset, so this answer points to the recovery-key
                // option on the sign-in screen and the single-use keys from the Setup Wizard.
                return new KnowledgeAnswer(
                    "In the **on-premises studio**, password reset by email is not available.\n\n"
                    + "If you are locked out, use **Locked out? Use a recovery key** on the sign-in screen "
                    + "with one of the single-use keys from the Setup Wizard.\n\n"
                    + "Each key works once and all recovery actions are audited.",
                    ["What are recovery keys?", "How do I set up the Admin account?"]);
            }
        }

        // Commands are checked before the build-request exit below. Verbs like run, save and
        // execute are part of the build vocabulary, so if this call came after that exit, a
        // message like "run it" would return null there and never reach a command branch.
        var actionAnswer = TryAnswerActionIntent(lower, ctx);
        // Any non-null command answer ends processing at once. Personalize is not applied to these
        // answers, because their text already includes the workflow name or the fallback name.
        if (actionAnswer is not null)
            return actionAnswer;

        // Build-like messages (some automation keyword, no explicit help lead) stop here with
        // null, before any cloud redirect or table lookup. For example, "read modbus registers"
        // returns null because "read" and "modbus" are build words. "what is modbus tcp"
        // continues, because "what is" marks it as a help query.
        if (IsWorkflowBuildRequest(lower))
            return null;

        // Cloud context: on-prem-only features get a redirect answer.
        if (ctx?.IsCloud == true && IsOnPremGpioQuery(lower))
            return OnPremOnlyAnswer("GPIO triggers and Raspberry Pi pin access",
                ["What works in cloud mode?", "How to export a runtime agent?"]);
        // Cloud XML redirect. It is reached only by messages that were not classed as build
        // requests. Since "xpath", "parse xml" and "soap" are build vocabulary, the messages
        // arriving here are mostly help-phrased ones such as "what is xpath". On-prem, the same
        // message goes on to the XML table row instead.
        if (ctx?.IsCloud == true && IsOnPremXmlQuery(lower))
            return OnPremOnlyAnswer("XML parse / XPath nodes for legacy SOAP payloads",
                ["What works in cloud mode?", "What is HTTP Request?", "How to export a runtime agent?"]);
        // Cloud speech redirect. "whisper", "transcribe", "speech", "tts", "stt", "piper" and
        // "text to speech" are all build vocabulary, so the messages reaching this test are mostly
        // help-phrased ones such as "how does text to speech work".
        if (ctx?.IsCloud == true && IsOnPremSpeechQuery(lower))
            return OnPremOnlyAnswer(
                "Speech-to-text and text-to-speech (Whisper + Piper) with local audio models",
                ["What works in cloud mode?", "What is Vision OCR?", "How to export a runtime agent?"]);

        // The flag is tested only after the password, command and cloud redirect checks. A caller
        // that sets it still gets those answers but never a table answer.
        if (skipEncyclopedia)
            return null;

        // Studio workflow builder + non-help navigation: do not hijack with encyclopedia FAQ matches.
        if (ctx?.IsStudioWorkflowAssistant == true && !IsExplicitHelpQuery(lower))
            return null;

        // The outer loop follows row order and the inner loop follows phrase order; the first hit
        // returns. For example, "how to schedule a report" triggers no command branch and counts
        // as explicit help because of "how to", so it is not a build request. The scan then
        // reaches the first row, whose phrase "how to schedule" matches, and the scheduling steps
        // are returned.
        foreach (var entry in Entries)
        {
            // Every phrase of a row is tried before the next row is considered, so a row's
            // position matters more than which of its phrases is most specific.
            foreach (var phrase in entry.TriggerPhrases)
            {
                // The prepended space lets leading-space phrases match at the very start of the
                // message. OrdinalIgnoreCase is needed because some phrases contain capitals while
                // the message is already lowercase. The chosen answer goes through Personalize
                // with the same context, and the row's suggestions are returned as they are.
                if ((" " + lower).Contains(phrase, StringComparison.OrdinalIgnoreCase))
                    return new KnowledgeAnswer(Personalize(entry.Answer, ctx), entry.Suggestions);
            }
        }

        // Null means no password, command, redirect or table answer applied. The caller then gets
        // no canned text for this message.
        return null;
    }

    /// <summary>
    /// Turns command phrasing into an answer that either explains why the command cannot run or
    /// carries an ActionIntent naming the UI action: dry_run_workflow, run_workflow, pair_device,
    /// start_discovery, start_zigbee_service, stop_zigbee_service, save_workflow, activate_workflow
    /// or delete_workflow. Branches are tested in a fixed order and the first that applies returns.
    /// Most branches exclude question words such as "how", "what is", "cum" or "ce este", so a
    /// question about a feature falls through to the table instead. The input must already be
    /// lowercase, because every test is a case-sensitive substring check.
    /// </summary>
    private static KnowledgeAnswer? TryAnswerActionIntent(string lower, ContextHints? ctx)
    {
        // Build-intent wins over UI automation, except for direct commands on the open workflow.
        if (IsWorkflowBuildRequest(lower) && !IsOpenWorkflowCommand(lower))
            return null;

        // The cloud checks come before every command branch, so a cloud user asking to pair, scan
        // or start Zigbee with the phrases these helpers know gets a redirect answer instead of an
        // ActionIntent for a local service.
        if (ctx?.IsCloud == true)
        {
            // The device and GPIO wording are merged into one redirect. In cloud mode, GPIO
            // messages that get past the build guard end here, with the broader device wording.
            if (IsOnPremDeviceAction(lower) || IsOnPremGpioQuery(lower))
                return OnPremOnlyAnswer(
                    "Device pairing, discovery scans, GPIO pins, and local protocol services",
                    ["What works in cloud mode?", "How to export a runtime agent?"]);
            // These use the same start and stop phrase helpers that IsOpenWorkflowCommand uses.
            // That is why such messages get past the build guard at the top even when they contain
            // build words.
            if (IsStartZigbeeIntent(lower) || IsStopZigbeeIntent(lower))
                return OnPremOnlyAnswer(
                    "The Zigbee service",
                    ["What works in cloud mode?", "How to export a runtime agent?"]);
        }

        // Dry-run is checked before plain run, so a message containing both "dry run" and a run
        // phrase becomes a dry run; the run branch also excludes any message containing "dry". The
        // exclusions for "what is", "how does", "explain" and "difference between" send questions
        // such as "what is dry run" on to the table.
        if ((lower.Contains("dry run") || lower.Contains("dry-run") || lower.Contains("dryrun") ||
             lower.Contains("simulate run") || lower.Contains("test run this") ||
             lower.Contains("start dry") || lower.Contains("do a dry") ||
             lower.Contains("⚗️")) &&
            !lower.Contains("what is") && !lower.Contains("how does") &&
            !lower.Contains("explain") && !lower.Contains("difference between"))
        {
            // A dry run needs a workflow open on the canvas, identified by SelectedWorkflowId. The
            // lifecycle state is not checked for a dry run, unlike the run branch below.
            if (ctx?.SelectedWorkflowId is null)
            {
                // No ActionIntent is set, so no button is offered; the suggestions point to
                // creating a workflow or loading a template.
                return new KnowledgeAnswer(
                    "No workflow is currently open on the canvas.\n\n" +
                    "Open or create a workflow first, then ask me again to start a Dry-Run.",
                    ["How to create a workflow?", "Show me a template"]);
            }

            // ctx cannot be null here, because a null ctx makes the null-conditional test above
            // true and returns early. A missing name falls back to "the current workflow".
            var wfName = ctx.SelectedWorkflowName ?? "the current workflow";
            // The button label quoted in the text matches the dry_run_workflow intent attached
            // here. The text restates what a dry run suppresses so the user knows nothing real
            // will be sent.
            return new KnowledgeAnswer(
                $"I'll start a Dry-Run of **{wfName}**.\n\n" +
                "Dry-Run simulates complete execution without any real-world side effects " +
                "— no HTTP calls, no device commands, no file writes. " +
                "Every simulated output includes `__dryRun: true`.\n\n" +
                "Click **⚗️ Start Dry-Run** below to begin.",
                ["What is Dry-Run?", "How to view run results?"],
                ActionIntent: "dry_run_workflow");
        }

        // Run the current workflow
        if ((lower.Contains("run this") || lower.Contains("run the workflow") ||
             lower.Contains("run current") || lower.Contains("execute this") ||
             lower.Contains("run it") || lower.Contains("start it") ||
             lower.Contains("run now") || lower.Contains("start the workflow") ||
             lower.Contains("run template") || lower.Contains("run workflow") ||
             lower.Contains("execute workflow") || lower.Contains("execute now") ||
             lower.Contains("▶")) &&
            !lower.Contains("dry") && !lower.Contains("how to") &&
            !lower.Contains("how do") && !lower.Contains("what is") &&
            !lower.Contains("how does"))
        {
            // The run branch uses the same open-workflow guard as dry run: without
            // SelectedWorkflowId, there is nothing to run.
            if (ctx?.SelectedWorkflowId is null)
            {
                // This text tells the user to open a workflow and bring it to Active state; there
                // is no ActionIntent.
                return new KnowledgeAnswer(
                    "No workflow is currently open on the canvas.\n\n" +
                    "Open or create a workflow first. Once it's in **Active** state, " +
                    "use the **▶ Run** button in the toolbar or ask me again.",
                    ["How to create a workflow?", "How does the lifecycle work?"]);
            }

            // As above, ctx is non-null here, and the name falls back to "the current workflow".
            var wfName = ctx.SelectedWorkflowName ?? "the current workflow";
            // This is an exact, case-sensitive ordinal comparison with "Active". Any other value,
            // including "active" in lowercase or null, gets the not-runnable answer below instead
            // of a run intent.
            if (ctx.LifecycleState == "Active")
            {
                // run_workflow is offered only for a workflow already in Active state.
                return new KnowledgeAnswer(
                    $"**{wfName}** is in **Active** state and ready to run. " +
                    "Click **▶ Run Workflow** below to start it.",
                    ["What is Dry-Run?", "How to view run results?"],
                    ActionIntent: "run_workflow");
            }

            // A null LifecycleState is shown as "Draft" in the reply.
            var currentState = ctx.LifecycleState ?? "Draft";
            // For example, "run it" on a workflow in "Validated" state gets past the build guard,
            // because "run it" is an open-workflow command. It reaches this branch and gets a
            // reply naming Validated, listing the Validate, Approve and Activate steps, with no
            // ActionIntent.
            return new KnowledgeAnswer(
                $"**{wfName}** is currently in **{currentState}** state and cannot be run yet.\n\n" +
                "To make it runnable:\n" +
                "1. Click **Validate** in the toolbar.\n" +
                "2. After validation passes, click **Approve**.\n" +
                "3. Finally, click **Activate** to reach **Active** state.\n\n" +
                "Once Active, use the **▶ Run** button in the toolbar or ask me again.",
                ["How does the lifecycle work?", "What is Dry-Run?"]);
        }

        // Pair device (on-prem only)
        if ((lower.Contains("pair") || lower.Contains("pairing") ||
             lower.Contains("add device") || lower.Contains("add a device") ||
             lower.Contains("connect device") || lower.Contains("new device") ||
             lower.Contains("adauga dispozitiv") || lower.Contains("impereche") ||
             lower.Contains("pair device") || lower.Contains("pair a device")) &&
            !lower.Contains("how") && !lower.Contains("cum"))
        {
            // Pairing needs no open workflow. Any message containing "how" or "cum" is excluded.
            // Because this is a substring test, words that contain "how", such as "show", exclude
            // the message too.
            return new KnowledgeAnswer(
                "I'll open the pairing window for 60 seconds.\n\n" +
                "Put your device into pairing mode now (usually by holding a button for 5 seconds). " +
                "Click **Start Pairing** below.",
                ["What devices are supported?", "How to pair a Zigbee device?"],
                ActionIntent: "pair_device");
        }

        // Start device discovery scan (on-prem only)
        if ((lower.Contains("scan") || lower.Contains("discover") ||
             lower.Contains("find device") || lower.Contains("find my device") ||
             lower.Contains("search device") || lower.Contains("detect device") ||
             lower.Contains("scaneaza") || lower.Contains("cauta dispozitiv")) &&
            !lower.Contains("how") && !lower.Contains("cum") &&
            !lower.Contains("what is") && !lower.Contains("ce este") &&
            !IsExplicitHelpQuery(lower))
        {
            // Discovery also excludes explicit help phrasing through IsExplicitHelpQuery. So "scan
            // for devices" yields start_discovery, while "what is discovery" contains "discover"
            // but is excluded by "what is" and goes on to the table.
            return new KnowledgeAnswer(
                "I'll start a device discovery scan across all available protocols.\n\n" +
                "Click **Start Scan** below — discovered devices will appear in the Discovery panel.",
                ["What protocols are supported?", "How to add a device to canvas?"],
                ActionIntent: "start_discovery");
        }

        // Start Zigbee service (on-prem only)
        if (lower.Contains("start zigbee") || lower.Contains("start the zigbee") ||
            lower.Contains("porneste zigbee") || lower.Contains("enable zigbee") ||
            lower.Contains("start smart home") || lower.Contains("start hub"))
        {
            // Unlike the branches above, there is no question-word exclusion, so "how do i start
            // zigbee" also gets the start action. These phrases repeat IsStartZigbeeIntent;
            // editing one list does not change the other.
            return new KnowledgeAnswer(
                "I'll start the Zigbee service for you.\n\nClick **Start Service** below.",
                ["How to pair a device?", "What is Zigbee?"],
                ActionIntent: "start_zigbee_service");
        }

        // Stop Zigbee service (on-prem only)
        if (lower.Contains("stop zigbee") || lower.Contains("opreste zigbee") ||
            lower.Contains("stop hub") || lower.Contains("stop the zigbee") ||
            lower.Contains("disable zigbee"))
        {
            // The stop phrases repeat IsStopZigbeeIntent, so both lists must be edited together.
            // The note about paired devices is only reply text.
            return new KnowledgeAnswer(
                "I'll stop the Zigbee service.\n\nClick **Stop Service** below. " +
                "Paired devices will remain configured.",
                ["How to start the service again?"],
                ActionIntent: "stop_zigbee_service");
        }

        // "save" as a standalone command (not "save to")
        if ((lower.Contains("save") || lower.Contains("salveaza")) &&
            (lower.Contains("workflow") || lower.Contains("this") || lower.Contains("asta")) &&
            !lower.Contains("how") && !lower.Contains("cum") &&
            !Regex.IsMatch(lower, @"\bsave\s+(it\s+)?to\b") &&
            !Regex.IsMatch(lower, @"\b(?:need|want|build|create|design)\b.{0,40}\bworkflow\b"))
        {
            // This branch treats a workflow as open when either the id or the name is present; the
            // other branches need the id. Examples: "save this" passes. "save it to a file" is
            // excluded by the "save (it) to" regex. "i want to save the workflow" is excluded
            // because "want" comes within 40 characters before "workflow"; it then returns null
            // and TryAnswer treats it as a build request.
            if (ctx?.SelectedWorkflowId is null && ctx?.SelectedWorkflowName is null)
            {
                // No workflow open — inform
                return new KnowledgeAnswer(
                    "No workflow is open on the canvas. Open or create one first.",
                    ["How to create a workflow?"]);
            }
            // The name falls back to "the current workflow", and save_workflow is attached so the
            // caller can offer the Save button named in the text.
            return new KnowledgeAnswer(
                $"I'll save **{ctx?.SelectedWorkflowName ?? "the current workflow"}**.\n\nClick **Save** below.",
                ["How does the lifecycle work?"],
                ActionIntent: "save_workflow");
        }

        // Activate lifecycle
        if ((lower.Contains("activate") || lower.Contains("activeaza") ||
             lower.Contains("make active") || lower.Contains("make it active")) &&
            !lower.Contains("how") && !lower.Contains("cum") &&
            !lower.Contains("deactivate") && !lower.Contains("dezactiv"))
        {
            // "deactivate" is excluded explicitly because it contains "activate" as a substring.
            // Without the id, there is nothing to activate.
            if (ctx?.SelectedWorkflowId is null)
            {
                // This is the short no-workflow reply, with the create-workflow suggestion.
                return new KnowledgeAnswer(
                    "No workflow is open on the canvas.", ["How to create a workflow?"]);
            }
            // The lifecycle state is not checked here, so the activate_workflow intent is offered
            // whatever state the workflow is in.
            return new KnowledgeAnswer(
                $"I'll activate **{ctx?.SelectedWorkflowName ?? "this workflow"}**.\n\n" +
                "Click **Activate** below to make it runnable.",
                ["What is the lifecycle?", "How to schedule?"],
                ActionIntent: "activate_workflow");
        }

        // Delete
        if ((lower.Contains("delete") || lower.Contains("sterge") || lower.Contains("remove")) &&
            (lower.Contains("workflow") || lower.Contains("this")) &&
            !Regex.IsMatch(lower, @"\b(?:delete|sterge|remove)\s+(?:this|the|that)\s+(?!(?:workflow|entire|whole|current)\b)\w") &&
            !lower.Contains("how") && !lower.Contains("cum"))
        {
            // The regex keeps node-level deletes out. "delete this node" matches the regex,
            // because "node" is not workflow, entire, whole or current, so the branch is skipped.
            // "delete this workflow" fails the regex's lookahead and reaches this point.
            if (ctx?.SelectedWorkflowId is null)
            {
                // As in the other branches, a delete needs SelectedWorkflowId.
                return new KnowledgeAnswer(
                    "No workflow is open on the canvas.", ["How to create a workflow?"]);
            }
            // "Cancel" is the only suggestion, and the reply asks for confirmation through the
            // Delete button tied to delete_workflow instead of acting at once.
            return new KnowledgeAnswer(
                $"⚠️ Are you sure you want to delete **{ctx?.SelectedWorkflowName ?? "this workflow"}**?\n\n" +
                "This action cannot be undone. Click **Delete** below to confirm.",
                ["Cancel"],
                ActionIntent: "delete_workflow");
        }

        // Null when no command branch applies, and TryAnswer moves on to the build check and the
        // table.
        return null;
    }

    /// <summary>
    /// Adjusts a table answer for the current context and is applied only to table answers. A null
    /// context returns the text unchanged.
    /// </summary>
    private static string Personalize(string template, ContextHints? ctx)
    {
        // Without context, there is no name, schedule flag or lifecycle state to use.
        if (ctx is null)
            return template;

        // Replace {workflowName} placeholder with actual context value
        var result = template;
        // When the name is null or whitespace, the replacement is skipped, so any "{workflowName}"
        // placeholder stays in the text as written.
        if (!string.IsNullOrWhiteSpace(ctx.SelectedWorkflowName))
            result = result.Replace("{workflowName}", $"**{ctx.SelectedWorkflowName}**");

        // Add lifecycle/schedule notes if relevant
        if (ctx.IsScheduled == true)
            result = "ℹ️ The current workflow already has an active schedule.\n\n" + result;

        // The note is added only when a state is known, the state is not "Active", and the text
        // contains "Active state" or "Active lifecycle" as exact, case-sensitive substrings. For
        // example, with state "Draft" and text containing "Active state", the reply gains a line
        // saying the workflow is in Draft and must become Active before it can run.
        if (ctx.LifecycleState is not null and not "Active" &&
            (result.Contains("Active state") || result.Contains("Active lifecycle")))
        {
            // The warning names the current state so the user sees which transition is still
            // missing.
            result += $"\n\n⚠️ The current workflow is in **{ctx.LifecycleState}** state — " +
                      "it must be transitioned to **Active** before it can run.";
        }

        // The schedule note is prepended before the state warning is appended, so one reply can
        // carry both, one at each end.
        return result;
    }

    /// <summary>
    /// The feature text is put at the start of a sentence followed by "are available", and callers
    /// pass plural phrases to fit that. No ActionIntent is set, so a redirect never triggers a UI
    /// action.
    /// </summary>
    private static KnowledgeAnswer OnPremOnlyAnswer(string feature, string[] suggestions) =>
        new(
            $"{feature} are available in the **on-premises desktop app** or via a **linked runtime agent**.\n\n" +
            "In cloud mode, design workflows with HTTP, messaging, and cloud integrations, " +
            "or export a runtime agent to run device workflows on your network.",
            suggestions);

    /// <summary>
    /// True for plain platform/how-to questions.
    /// Build requests are excluded here so FAQ does not steal workflow generation.
    /// </summary>
    public static bool LooksLikeHelpQuestion(string message)
    {
        // Lowercased here as well, because IsWorkflowBuildRequest and the Contains-free regexes
        // are shared with TryAnswer, which passes lowered text.
        var lower = message.ToLowerInvariant();

        // Short "how to create/use …" phrases are explicit help even without keyword list.
        if (IsExplicitHelpQuery(lower))
            return true;

        // The explicit help check above runs first, so "how to create a workflow" counts as help
        // before the build vocabulary can reject it.
        if (IsWorkflowBuildRequest(lower))
            return false;

        // Platform / feature vocabulary (still requires an explicit help lead for structured FAQ).
        var hasProtocol = Regex.IsMatch(
            lower,
            @"\b(modbus|opc\s*ua|opcua|bacnet|mqtt|zigbee|z-?wave|matter|rs-?232|rs-?485|serial|can\s*bus|lorawan" +
            @"|coap|graphql|grpc|s7\b|siemens|kafka|rabbitmq|websocket|prometheus|influx|protocol|connector|node type|trigger" +
            @"|runtime agent|dry[\s-]?run)\b",
            RegexOptions.IgnoreCase);

        // A help lead is one of the question or comparison words, and "protocol" appears in both
        // patterns. So "protocol list", which contains no build word, satisfies both alone. "which
        // protocol does coap use" passes through "coap" and "which".
        var hasHelpLead = Regex.IsMatch(
            lower,
            @"\b(what|how|why|which|explain|tell|about|mean|difference|vs|versus|support|supported|available" +
            @"|does dalsavik|can (?:i|dalsavik)|înseamnă|despre|protocol)\b",
            RegexOptions.IgnoreCase);

        // Both are required: a protocol word with no help lead, or a help lead with no protocol
        // word, is not treated as a help question.
        return hasProtocol && hasHelpLead;
    }

    /// <summary>
    /// Explicit how-to / FAQ phrasing. Takes precedence over build vocabulary
    /// (e.g. "how to create a workflow" must show FAQ, not the generator).
    /// </summary>
    public static bool IsExplicitHelpQuery(string lower)
    {
        // IgnoreCase makes this work on text that has not been lowercased. The whole group sits
        // between word boundaries, so "show me a template" matches, and so does "cum fac", but
        // "cum" alone does not because a listed verb must follow it.
        return Regex.IsMatch(
            lower,
            @"\b(what is|what are|what's|how to|how do i|how do you|how can i|how does|explain|tell me about" +
            @"|show me (?:a )?(?:template|components|list|available|workflow template)" +
            @"|describe|where is|where can|help me with|what does|what works|what components|available components" +
            @"|ce este|ce sunt|cum\s+(fac|pot|functioneaza|configurez))\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// This is shared by TryAnswer, TryAnswerActionIntent and LooksLikeHelpQuestion, so changing
    /// the vocabulary changes all three.
    /// </summary>
    public static bool IsWorkflowBuildRequest(string lower)
    {
        // Explicit help wins. "send a slack alert when temperature exceeds 30" is a build request,
        // while "how do i send a slack alert" is not, because "how do i" matches here first.
        if (IsExplicitHelpQuery(lower))
            return false;

        // Because "run", "save", "execute" and "send" are in this list, a message containing them
        // is classified as a build request. TryAnswerActionIntent returns null for it before any
        // command branch, unless it is a direct command on the open workflow.
        return Regex.IsMatch(
            lower,
            @"\b(every|each|hour|minute|second|daily|weekly|cron|schedule|when\b" +
            @"|monitor\b|alert\b|notify\b|webhook|save\b|store\b|database\b|read\b|write\b" +
            @"|fetch\b|call\b|invoke\b|execute\b|run\b|post\b|send\b|publish\b" +
            @"|produce\b|consume\b|scrape\b|query\b|convert\b|sign\b|verify\b|hash\b" +
            @"|slack|telegram|kafka|rabbitmq|influx|redis|modbus|plc\b|bacnet|opc\s*ua|graphql|grpc\b" +
            @"|jwt\b|serial|rs-?232|rs-?485|com\d|prometheus|stripe|salesforce|hubspot|websocket|ws://|wss://|weather" +
            @"|ocr\b|vision\b|speech\b|whisper|transcribe|text to speech|tts\b|stt\b|piper\b" +
            @"|memory vault|memoryvault|document vault" +
            @"|zigbee|zwave|matter|tuya|siemens|\bs7\b" +
            @"|mqtt\b|command\s*line|shell\b|grafana\b|forward" +
            @"|create workflow|build workflow|make a workflow|design a workflow|build a workflow" +
            @"|help me build|help me create" +
            @"|automate\b|automation for|bearer token" +
            @"|exceeds|threshold|temperature|pressure" +
            @"|circuit breaker|circuit guard|record result" +
            @"|resilient|unstable endpoint" +
            @"|ollama|local llm|llm local" +
            @"|\bmcp\b|mcp tool|mcp server" +
            @"|xpath|parse xml|soap)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so "rpi" counts only together with "pin", while "gpio",
    /// "raspberry pi" and "raspi" count alone.
    /// </summary>
    private static bool IsOnPremGpioQuery(string lower) =>
        lower.Contains("gpio") || lower.Contains("raspberry pi") ||
        lower.Contains("raspi") || lower.Contains("rpi") && lower.Contains("pin");

    /// <summary>
    /// "xml" or "soap" alone does not count; each needs a parse or extract word. "xpath", "parse
    /// xml" and "soap response" count alone. For example, "extract a value from xml" is true.
    /// </summary>
    private static bool IsOnPremXmlQuery(string lower) =>
        lower.Contains("xpath") || lower.Contains("parse xml") || lower.Contains("soap response") ||
        (lower.Contains("soap") && (lower.Contains("parse") || lower.Contains("extract"))) ||
        (lower.Contains("xml") && (lower.Contains("parse") || lower.Contains("extract") || lower.Contains("xpath")));

    /// <summary>
    /// Single words like "speech" or "voice" need a second word. For example, "transcribe this wav
    /// file" is true through "transcribe" with "wav", while "transcribe" alone is false.
    /// </summary>
    private static bool IsOnPremSpeechQuery(string lower) =>
        lower.Contains("speech to text") || lower.Contains("text to speech") ||
        lower.Contains("whisper") || lower.Contains("piper") ||
        (lower.Contains("transcribe") && (lower.Contains("audio") || lower.Contains("wav") || lower.Contains("voice"))) ||
        (lower.Contains("speech") && (lower.Contains("transcribe") || lower.Contains("synthesize") || lower.Contains("tts") || lower.Contains("stt"))) ||
        (lower.Contains("voice") && (lower.Contains("male") || lower.Contains("female") || lower.Contains("speak")));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is two separate clauses. The pairing clause
    /// excludes only "how" and "cum". The scan clause also excludes "what is", "ce este" and
    /// explicit help. For example, "scan the network" is true and "how do i pair" is false.
    /// </summary>
    private static bool IsOnPremDeviceAction(string lower) =>
        (lower.Contains("pair") || lower.Contains("pairing") || lower.Contains("add device") ||
         lower.Contains("connect device") || lower.Contains("impereche") ||
         lower.Contains("adauga dispozitiv")) &&
        !lower.Contains("how") && !lower.Contains("cum") ||
        (lower.Contains("scan") || lower.Contains("discover") || lower.Contains("find device") ||
         lower.Contains("scaneaza") || lower.Contains("cauta dispozitiv")) &&
        !lower.Contains("how") && !lower.Contains("cum") &&
        !lower.Contains("what is") && !lower.Contains("ce este") && !IsExplicitHelpQuery(lower);

    /// <summary>
    /// The same phrases appear inline in the Zigbee start branch of TryAnswerActionIntent. This
    /// helper serves the cloud redirect and IsOpenWorkflowCommand.
    /// </summary>
    private static bool IsStartZigbeeIntent(string lower) =>
        lower.Contains("start zigbee") || lower.Contains("start the zigbee") ||
        lower.Contains("porneste zigbee") || lower.Contains("enable zigbee") ||
        lower.Contains("start smart home") || lower.Contains("start hub");

    /// <summary>
    /// "disable zigbee" is a stop phrase, and it does not contain "enable zigbee", so it cannot
    /// also count as a start. The inline stop branch repeats this list.
    /// </summary>
    private static bool IsStopZigbeeIntent(string lower) =>
        lower.Contains("stop zigbee") || lower.Contains("opreste zigbee") ||
        lower.Contains("stop hub") || lower.Contains("stop the zigbee") ||
        lower.Contains("disable zigbee");

    /// <summary>
    /// Direct run, dry-run, save and Zigbee service commands. The build vocabulary also matches
    /// them, so TryAnswerActionIntent lets these reach its command branches.
    /// </summary>
    private static bool IsOpenWorkflowCommand(string lower) =>
        Regex.IsMatch(
            lower,
            @"\b(?:dry[\s-]?run|dryrun|simulate run|test run this)\b|⚗️|▶" +
            @"|\b(?:run|execute|start|save|salveaza)\s+(?:(?:this|the|current)\s+)*(?:workflow|template)\b" +
            @"|\b(?:run|execute|start)\s+(?:this|it|now|current)\b" +
            @"|\b(?:save|salveaza)\s+(?:it|this|asta)\W*$") ||
        IsStartZigbeeIntent(lower) || IsStopZigbeeIntent(lower);
}
