/*
 * Builds the getting-started toasts shown at each walkthrough stage: welcome, picking a database,
 * connecting to version control and a first successful commit. Every toast starts from
 * GetToastBase, shares HEADER_ID so the toasts group under one header, and most show a five-step
 * checklist with the current step highlighted. PickDatabase depends on _latestConnection being set
 * first. It lists user databases on that server and falls back to a static instructions toast with
 * an image when no connection or candidate database is found. Welcome and CommitSuccess choose
 * their wording at random, and Welcome tags the chosen variant as an Experiment argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Toolkit.Uwp.Notifications;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Properties;
using WelraVex.VCS;
using ConnectionInfo = WelraVex.VCS.ConnectionInfo;

namespace WelraVex.Utils.Toasts
{
    internal static class WalkthroughToasts
    {
        /// <summary>
        /// Every toast here uses this header id, so they appear grouped under one header.
        /// </summary>
        private const string HEADER_ID = "vsql_walkthrough";
        private static readonly Uri GETTING_STARTED_URL = new Uri("https://www.dbtracker.example/sql-server-database/");
        /// <summary>
        /// Public and mutable, and assigned outside this class. While it is null, the database
        /// picker yields null and PickDatabase shows the fallback toast.
        /// </summary>
        public static ServerConnection _latestConnection;

        private static ToastArguments GetHeaderArgs(string name)
        {
            // Header activation arguments carry a prefixed name, for example
            // "WalkthroughToasts.Welcome".
            return new ToastArguments().Add("name", $"WalkthroughToasts.{name}");
        }

        private static ToastContentBuilder GetToastBase(string name)
        {
            // Reminder scenario toasts stay on screen until the user acts on them. Every toast
            // also records its name under "toast_name".
            return new ToastContentBuilder()
                .SetToastScenario(ToastScenario.Reminder)
                .AddArgument("toast_name", name);
        }

        public static ToastContentBuilder Welcome()
        {
            // Next(3) yields 0, 1 or 2, and 2 falls to default, so each variant appears about a
            // third of the time. The variants differ only in their first line of text and their
            // Experiment tag.
            switch (new Random().Next(3))
            {
                case 0: 
                    return GetToastBase("Welcome").RecordExperiment("CON_Control")
                        .AddButton(ButtonHelper.BrowserButton("More Info", nameof(Welcome), GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs(nameof(Welcome)))
                        .AddText("To get started, connect to a SQL Server instance.", hintMaxLines: 1)
                        .AddText(
                            "You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));

                case 1: 
                    return GetToastBase("Welcome").RecordExperiment("CON_Favorite")
                        .AddButton(ButtonHelper.BrowserButton("More Info", nameof(Welcome), GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs(nameof(Welcome)))
                        .AddText("First, pick your favorite SQL Server instance.", hintMaxLines: 1)
                        .AddText(
                            "You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                default: 
                    return GetToastBase("Welcome").RecordExperiment("CON_ToSave")
                        .AddButton(ButtonHelper.BrowserButton("More Info", nameof(Welcome), GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs(nameof(Welcome)))
                        .AddText("Which SQL Server instance should I use?", hintMaxLines: 1)
                        .AddText(
                            "You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
            }
        }

        public static ToastContentBuilder PickDatabase()
        {
            // The picker returns null when there is no connection or no eligible database, and
            // that null selects the static fallback.
            return GetDatabasePickerToast() ?? GetDatabasePickFallbackToast();
        }

        private static ToastContentBuilder GetDatabasePickerToast()
        {
            return GetToastBase("PickDatabase")
                .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs(nameof(PickDatabase)))
                .AddText("Now, connect a database to version control.")
                .AddDatabaseSelectionInterface()
                ?.AddButton(ButtonHelper.DelayWalkthroughButton());
        }

        private static ToastContentBuilder GetDatabasePickFallbackToast()
        {
            return GetToastBase("PickDatabase")
                .AddButton(ButtonHelper.DelayWalkthroughButton())
                .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs(nameof(PickDatabase)))
                .AddText("Pick a database to connect to version control")
                .AddText("In the object explorer panel, right-click on a database and choose \"Connect to Version Control\"")
                .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Resources.tour1_annotated)))
                .AddVisualChild(Checklist(4));
        }

        private static ToastContentBuilder AddDatabaseSelectionInterface(this ToastContentBuilder toast)
        {
            // Each entry pairs a database URN, used as the combo box item id, with its display
            // name.
            var dbs = new List<(string, string)>();

            if (_latestConnection == null)
            {
                ExceptionHandler.Warn(new Exception("No connection"), "wthru-cso-noserverconn");
                return null;
            }

            dbs.Clear();
            // Enumerating Databases on a new SMO Server object queries the server behind
            // _latestConnection.
            foreach (Microsoft.SqlServer.Management.Smo.Database db in new Server(_latestConnection).Databases)
            {
                // Skips system databases and any database that is not existing and in normal
                // status.
                if (!db.IsSystemObject && db.State == SqlSmoState.Existing && db.Status == DatabaseStatus.Normal)
                {
                    // The limit is checked before adding, so at most five entries are collected.
                    // Once Count is 5, the next database that passes the filter logs a warning and
                    // ends the loop.
                    if (dbs.Count > 4)
                    {
                        ExceptionHandler.Warn(new Exception("Max DDL items reached"), "wthru-cso-maxddl");
                        break;
                    }

                    // Only databases for which ConnectionInfo.Load returns null are listed.
                    var connInfo = WelraVex.VCS.ConnectionInfo.Load(DatabaseContext.Load(db.Urn, _latestConnection.ConnectionString, _latestConnection));
                    if (connInfo == null)
                        dbs.Add((db.Urn.ToString(), db.Name));
                }
            }
            // With no candidates, the method warns and returns null so the caller can use the
            // fallback.
            if (dbs.Count == 0)
            {
                ExceptionHandler.Warn(new Exception("No databases"), "wthru-cso-nodb");
                return null;
            }

            // The first database's URN is preselected in the combo box.
            return toast.AddButton(ButtonHelper.ConnectButton())
                .AddComboBox("CSO_Database", "Select a database:", dbs[0].Item1, dbs.ToArray());
        }

        public static ToastContentBuilder ConnectToVcs()
        {
            // Marks step 5 of the checklist as current.
            return GetToastBase("ConnectToVcs")
                .AddButton(ButtonHelper.BrowserButton("Help",nameof(ConnectToVcs),GETTING_STARTED_URL))
                .AddButton(ButtonHelper.DismissButton())
                .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs(nameof(PickDatabase)))
                .AddText("Time to get connected!")
                .AddText("Enter the URL to your version control repository, pick the matching repository type, then click \"OK\"")
                .AddVisualChild(Checklist(5));
        }

        public static ToastContentBuilder CommitSuccess()
        {
            string GetRatingPrompt()
            {
                var r = new Random();
                var prompts = new List<string>()
                {
                    "So, you've made your first commit. How did I do at guiding you through it?", 
                    "On a scale of 'Argh' to 'Awesome', how would you rate your experience?", 
                    "Did you find WelraVex as intuitive as you'd hoped?", 
                    "Think you've found your new go-to tool in WelraVex?", 
                    "Would you say your first commit was smooth sailing?", 
                    "How easy was it for you to get started with WelraVex?"
                };
                // Next(Count) gives an index from 0 to 5, so each of the six prompts is equally
                // likely.
                return prompts[r.Next(prompts.Count)];
            }

            // Chosen once, so all five rating buttons and the visible question share the same
            // prompt.
            var prompt = GetRatingPrompt();

            return GetToastBase("CommitSuccess")
                .AddHeader(HEADER_ID, "You did it! Congratulations! 🎉", GetHeaderArgs(nameof(PickDatabase)))
                .AddText("You successfully saved your database schema")
                .AddText("To keep your repository growing, be sure to save any new changes by right-clicking objects in the Object Explorer and selecting \"Commit\"")
                .AddButton(ButtonHelper.FeedbackButton("1 - 😡", prompt, ButtonHelper.Sentiment_Type.VeryNegative))
                .AddButton(ButtonHelper.FeedbackButton("2", prompt, ButtonHelper.Sentiment_Type.Negative))
                .AddButton(ButtonHelper.FeedbackButton("3", prompt, ButtonHelper.Sentiment_Type.Neutral))
                .AddButton(ButtonHelper.FeedbackButton("4", prompt, ButtonHelper.Sentiment_Type.Positive))
                .AddButton(ButtonHelper.FeedbackButton("5 - 😁", prompt, ButtonHelper.Sentiment_Type.VeryPositive))
                .AddVisualChild(SubgroupText(prompt));
        }

        /// <summary>
        /// Builds a group with a subheader title and an optional body line, both left-aligned and
        /// wrapping.
        /// </summary>
        private static AdaptiveGroup SubgroupText(string title, string text = null)
        {
            var subgroup = new AdaptiveSubgroup();
            subgroup.Children.Add(new AdaptiveText()
            {
                Text = title,
                HintStyle = AdaptiveTextStyle.Subheader,
                HintAlign = AdaptiveTextAlign.Left,
                HintWrap = true
            });
            if (text != null)
                subgroup.Children.Add(new AdaptiveText()
                {
                    Text = text,
                    HintStyle = AdaptiveTextStyle.Body,
                    HintAlign = AdaptiveTextAlign.Left,
                    HintWrap = true
                });

            return new AdaptiveGroup()
            {
                Children = {subgroup}
            };
        }

        /// <summary>
        /// Shows five fixed steps, and currentStep chooses each step's marker. For currentStep 3,
        /// steps 1 and 2 get "✓", step 3 gets "▶", and steps 4 and 5 get "☐".
        /// </summary>
        private static AdaptiveGroup Checklist(int currentStep)
        {
            return new AdaptiveGroup()
            {
                Children =
                {
                    new AdaptiveSubgroup()
                    {
                        Children =
                        {
                            new AdaptiveText()
                            {
                                Text = "Steps to success:",
                                HintStyle = AdaptiveTextStyle.Subheader,
                                HintAlign = AdaptiveTextAlign.Left
                            },

                            new AdaptiveText()
                            {
                                Text = $"{EmojiForStep(1, currentStep)} Download and install WelraVex",
                                HintStyle = AdaptiveTextStyle.Body,
                                HintAlign = AdaptiveTextAlign.Left
                            },

                            new AdaptiveText()
                            {
                                Text = $"{EmojiForStep(2, currentStep)} Run SQL Server Management Studio",
                                HintStyle = AdaptiveTextStyle.Body,
                                HintAlign = AdaptiveTextAlign.Left
                            },

                            new AdaptiveText()
                            {
                                Text = $"{EmojiForStep(3, currentStep)} Connect to a SQL Server instance",
                                HintStyle = AdaptiveTextStyle.Body,
                                HintAlign = AdaptiveTextAlign.Left
                            },

                            new AdaptiveText()
                            {
                                Text = $"{EmojiForStep(4, currentStep)} Connect a database to version control",
                                HintStyle = AdaptiveTextStyle.Body,
                                HintAlign = AdaptiveTextAlign.Left
                            },

                            new AdaptiveText()
                            {
                                Text = $"{EmojiForStep(5, currentStep)} Save the database schema to version control",
                                HintStyle = AdaptiveTextStyle.Body,
                                HintAlign = AdaptiveTextAlign.Left
                            }
                        }
                    }
                }
            };
        }


        private static string EmojiForStep(int step, int currentStep)
        {
            // Only the sign of the difference matters: earlier steps are done, later steps are
            // pending, and an equal step is the current one.
            switch (step - currentStep)
            { 
                case < 0: 
                    return "✓";
                case > 0:
                    return "☐";
                default:
                    return "▶";
            }
        }



        /// <summary>
        /// Tags the toast with the name of the experiment variant that was shown.
        /// </summary>
        private static ToastContentBuilder RecordExperiment(this ToastContentBuilder tcb, string name)
        {
            return tcb.AddArgument("Experiment", name);
        }
    }
}
