/*
 * Builds the field dictionaries used to open customer, salesperson and material cards for Medica
 * documents. Every card carries the company code passed in, and the customer and salesperson cards
 * are marked active with the same Ozelkod1 text.
 */
using System;
using System.Collections.Generic;
using static Allevik.Platform.Application.Medica.TreatmentIntegrationModel;

namespace Allevik.Platform.Application
{
    public static class MedicaCards
    {
        public static Dictionary<string, object?> Customer(MedicaDocument doc, string company)
        {
            // Each patient field is taken from the treatment plan's patient first and from the
            // collection's patient only when the treatment value is null. An exception is raised
            // only when both patients are missing.
            Patient? treatment = doc.Treatment?.TreatmentPlan?.Patient;
            Allevik.Platform.Application.Medica.CollectionIntegrationModel.Patient? collection =
                doc.Collection?.Patient;
            if (treatment == null && collection == null)
            {
                throw new ArgumentException("Medica hasta bilgisi eksik.");
            }
            var name = treatment?.FirstName ?? collection?.FirstName;
            var surname = treatment?.LastName ?? collection?.LastName;
            var full = treatment?.FullName ?? collection?.FullName;
            var mail = treatment?.Email ?? collection?.Email;
            return new Dictionary<string, object?>
            {
                ["SirketKodu"] = company, ["Adi"] = full, ["Kodu"] = doc.CustomerCode,
                ["SahisAdi"] = name, ["SahisSoyadi"] = surname, ["Turu"] = 3,
                ["SirketTuru"] = 0, ["VergiNo"] = "", ["TckNo"] = "11111111111",
                ["Email"] = mail, ["EmailBform"] = mail, ["Risklimit"] = 0m, ["RutGunu"] = 0,
                ["Aktif"] = true, ["BildirimGunu"] = 0, ["Ozelkod1"] = "Medicasimple Oto Açılış. ",
                ["Ulke"] = doc.Mode == 0 ? treatment!.Nationality : "TR", ["WebSite"] = ""
            };
        }

        public static Dictionary<string, object?> Sales(MedicaDocument doc, string company)
        {
            // Throws only when the treatment assignee and the collection's creating user are both
            // missing. The name prefers the assignee.
            if (doc.Treatment?.Assignee == null && doc.Collection?.CreatedByUser == null)
            {
                throw new ArgumentException("Medica hekim/kaydeden kullanıcı bilgisi eksik.");
            }
            return new Dictionary<string, object?>
            {
                ["Kodu"] = doc.SalesCode,
                ["Adi"] = doc.Treatment?.Assignee?.FullName ?? doc.Collection?.CreatedByUser?.FullName,
                ["SirketKodu"] = company, ["Ozelkod1"] = "Medicasimple Oto Açılış. ",
                ["Aktif"] = true
            };
        }

        /// <summary>
        /// The material code is built by MedicaImport.Code from the operation id. The same Kdv
        /// fills sales and purchase VAT, and unit multipliers default to 1.
        /// </summary>
        public static Dictionary<string, object?> Material(ClinicOperation source, string company,
            string department) => new()
            {
                ["Adi"] = source.Name, ["Aciklama1"] = "", ["Kodu"] = MedicaImport.Code(source.Id, true),
                ["BolumKodu"] = department, ["SirketKodu"] = company, ["Kdv"] = source.Kdv,
                ["AlisKdv"] = source.Kdv, ["Turu"] = 0, ["Brm1BrutKg"] = 0m, ["Brm1"] = "Adet",
                ["EkVergiOrani"] = 0m, ["EkVergiOraniAlis"] = 0m, ["Brm2Carpan"] = 1m,
                ["Brm2Hacim"] = 0m, ["Brm2NetKg"] = 0m, ["Brm3"] = "", ["Brm2"] = "",
                ["Brm3BrutKg"] = 0m, ["Brm3Carpan"] = 1m, ["Brm3Hacim"] = 0m, ["Brm3NetKg"] = 0m,
                ["Brm4Carpan"] = 1m, ["Brm4Hacim"] = 0m, ["Brm4NetKg"] = 0m, ["Brm1Hacim"] = 0m,
                ["Brm1NetKg"] = 0m, ["En"] = 0m, ["Boy"] = 0m, ["Yukseklik"] = 0m, ["Aktif"] = true
            };
    }
}
