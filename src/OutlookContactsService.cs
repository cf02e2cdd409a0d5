/*
 * Creates, updates and deletes Outlook contacts through late-bound COM calls, converting between
 * UnifiedContact and the Outlook item with MapToOutlook and MapFromOutlook. Creation finds the
 * target folder by path and adds an item to its Items collection, while update and delete look up
 * the item by its EntryID in the MAPI namespace. Failures are reported as null or false instead of
 * exceptions.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;



using SelveLor.Models;
using SelveLor.Utils;

namespace SelveLor.Services
{
    // HINWEIS: Diese Klasse verwendet COM-Interop für den direkten Zugriff auf Outlook-Kontakte

    public partial class OutlookContactsService : IDisposable
    {
        // Kontakt erstellen
        public UnifiedContact CreateContact(UnifiedContact contact, string folderPath)
        {
            // Declared outside the try so the finally block can release whichever objects were
            // obtained before a failure; null means not yet obtained.
            dynamic? contactsFolder = null, folderItems = null, newContact = null;
            try
            {
                // Ordner abrufen
                contactsFolder = GetFolderByPath(folderPath);

                // Neuen Kontakt erstellen
                folderItems = contactsFolder.Items;
                newContact = folderItems.Add(2); // 2 = olContactItem

                // Kontaktfelder befüllen
                MapToOutlook(contact, newContact);

                // Speichern
                newContact.Save();

                // Erstelltes Objekt aktualisieren
                contact.OutlookEntryId = newContact.EntryID;

                // Returns the caller's own instance, now carrying the EntryID that Outlook
                // assigned when the item was saved, so the input object is changed too.
                return contact;
            }
            catch (Exception)
            {
                // Any exception from the folder lookup, mapping or save becomes a null result, so
                // callers must check for null.
                return null;
            }
            finally
            {
                // Ressourcen freigeben, auch im Fehlerfall
                if (newContact != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(newContact);
                // Releases happen in reverse order of acquisition: the item first, then the Items
                // collection, then the folder.
                if (folderItems != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(folderItems);
                if (contactsFolder != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(contactsFolder);
            }
        }

        // Kontakt aktualisieren
        public UnifiedContact UpdateContact(string entryId, UnifiedContact contact)
        {
            dynamic? olNamespace = null, outlookContact = null;
            try
            {
                dynamic outlookApp = GetOutlookApp();
                olNamespace = outlookApp.GetNamespace("MAPI");

                // Kontakt anhand der EntryID abrufen
                outlookContact = olNamespace.GetItemFromID(entryId);

                // Felder aktualisieren
                MapToOutlook(contact, outlookContact);

                // Speichern
                outlookContact.Save();

                // Aktualisiertes Objekt zurückgeben
                UnifiedContact updatedContact = MapFromOutlook(outlookContact);

                // Returns a new object read back from the saved item rather than the one passed
                // in, so it shows the values as Outlook stored them.
                return updatedContact;
            }
            catch (Exception)
            {
                // An EntryID that cannot be resolved ends up here as well and yields null.
                return null;
            }
            finally
            {
                // Ressourcen freigeben, auch im Fehlerfall
                if (outlookContact != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookContact);
                if (olNamespace != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(olNamespace);
            }
        }

        // Kontakt löschen
        public bool DeleteContact(string entryId)
        {
            try
            {
                dynamic outlookApp = GetOutlookApp();
                dynamic olNamespace = outlookApp.GetNamespace("MAPI");

                // Kontakt anhand der EntryID abrufen
                dynamic outlookContact = olNamespace.GetItemFromID(entryId);

                // Löschen
                outlookContact.Delete();

                // Ressourcen freigeben
                System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookContact);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(olNamespace);

                // True only means Delete and both releases ran without an exception; any failure
                // returns false.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
