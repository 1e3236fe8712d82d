/*
 * Holds the license status texts in two fixed languages, Portuguese and English, as two shared
 * read-only instances built once by object initializers. Callers pick one with For and read its
 * properties. The pieces are plain strings, so a sentence is formed by concatenating them with the
 * caller's values. Every setter is private, so only this class can fill the texts, and the two
 * instances never change after type initialization.
 */
using System;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Texts of the license status in one language. Pieces ending in ": " or starting with
    /// "; " are joined with a reason, a number or a version by EvvoNiaLicense.
    /// </summary>
    public sealed class LicenseMessages
    {
        /// <summary>
        /// This set is also the fallback, because For returns it for a null, empty or non-English
        /// locale, so every property here must stay filled.
        /// </summary>
        private static readonly LicenseMessages Portuguese = new LicenseMessages
        {
            SumChecking = "Verificando licença",
            SumOff = "Licença inativa",
            SumTrial = "Teste: ",
            SumActive = "Licença ativa",
            HoursRemaining = " horas restantes",
            DaysRemaining = " dias restantes",
            Checking = "consultando o servidor",
            TrialBlocked = "Período de teste bloqueado",
            TrialExpired = "Período de teste expirado",
            InvalidLicense = "Licença inválida",
            MACError = "Licença ativada em outro processador",
            NoConnection = "Sem conexão com o servidor",
            HttpError = "Erro HTTP ",
            BadAnswer = "Resposta inválida do servidor",
            IncompleteAnswer = "Resposta incompleta do servidor",
            InternalError = "Erro interno",
            CheckFailed = "Falha na verificação: ",
            NextTry = "; nova tentativa em ",
            Minutes = " min",
            ServerSaid = "Servidor respondeu: ",
            Confirming = "; confirmando em ",
            NotValidated = "Chave não validada: ",
            NewVersion = "Nova versão disponível: ",
        };

        /// <summary>
        /// Each property here needs a counterpart in the Portuguese set, because a property left
        /// out of one initializer reads as null for that language.
        /// </summary>
        private static readonly LicenseMessages English = new LicenseMessages
        {
            SumChecking = "Checking license",
            SumOff = "License inactive",
            SumTrial = "Trial: ",
            SumActive = "License active",
            HoursRemaining = " hours left",
            DaysRemaining = " days left",
            Checking = "asking the server",
            TrialBlocked = "Trial blocked",
            TrialExpired = "Trial expired",
            InvalidLicense = "Invalid license",
            MACError = "License activated on another processor",
            NoConnection = "No connection to the server",
            HttpError = "HTTP error ",
            BadAnswer = "Invalid answer from the server",
            IncompleteAnswer = "Incomplete answer from the server",
            InternalError = "Internal error",
            CheckFailed = "Check failed: ",
            NextTry = "; next try in ",
            Minutes = " min",
            ServerSaid = "Server said: ",
            Confirming = "; confirming in ",
            NotValidated = "Key not validated: ",
            NewVersion = "New version available: ",
        };

        /// <summary>English for locales starting with "en", Portuguese otherwise.</summary>
        public static LicenseMessages For(string locale)
        {
            // A null locale is treated as empty and gives Portuguese. The prefix test ignores
            // case, so "en", "EN" and "en-US" all give English, while "pt-BR" or "fr" give
            // Portuguese.
            return (locale ?? string.Empty).StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Portuguese;
        }

        public string SumChecking { get; private set; }
        public string SumOff { get; private set; }
        /// <summary>
        /// SumTrial ends in ": " and the two Remaining texts start with a space, so joining "Trial:
        /// ", 36 and " hours left" gives "Trial: 36 hours left" with no separator added.
        /// </summary>
        public string SumTrial { get; private set; }
        public string SumActive { get; private set; }
        public string HoursRemaining { get; private set; }
        public string DaysRemaining { get; private set; }
        public string Checking { get; private set; }
        public string TrialBlocked { get; private set; }
        public string TrialExpired { get; private set; }
        public string InvalidLicense { get; private set; }
        public string MACError { get; private set; }
        public string NoConnection { get; private set; }
        public string HttpError { get; private set; }
        public string BadAnswer { get; private set; }
        public string IncompleteAnswer { get; private set; }
        public string InternalError { get; private set; }
        /// <summary>
        /// CheckFailed, NextTry and Minutes fit end to end: "Check failed: " + "No connection to
        /// the server" + "; next try in " + 5 + " min" reads "Check failed: No connection to the
        /// server; next try in 5 min".
        /// </summary>
        public string CheckFailed { get; private set; }
        public string NextTry { get; private set; }
        public string Minutes { get; private set; }
        public string ServerSaid { get; private set; }
        public string Confirming { get; private set; }
        public string NotValidated { get; private set; }
        public string NewVersion { get; private set; }
    }
}
