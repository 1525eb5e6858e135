/*
 * Global usings make the IO, networking, JSON, threading and WebView2 namespaces visible in every
 * file, and the aliases import only the few WinForms types used, so their short names don't clash
 * with other namespaces.
 */
global using System;
global using System.Diagnostics;
global using System.Drawing;
global using System.IO;
global using System.Net;
global using System.Reflection;
global using System.Text;
global using System.Text.Json;
global using System.Threading;
global using System.Threading.Tasks;
global using Microsoft.Web.WebView2.Core;
global using Microsoft.Web.WebView2.WinForms;
global using WinFormsApp = System.Windows.Forms.Application;
global using Form = System.Windows.Forms.Form;
global using FormWindowState = System.Windows.Forms.FormWindowState;
global using DockStyle = System.Windows.Forms.DockStyle;

namespace UniToAnu;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before any form is created, because both settings apply to the whole WinForms
    /// application.
    /// </summary>
    public static void Initialize()
    {
        WinFormsApp.EnableVisualStyles();
        WinFormsApp.SetCompatibleTextRenderingDefault(false);
    }
}
