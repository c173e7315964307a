/*
 * Defines the XmlSerializer model for a rules document whose root element is data-set and whose
 * repeated record elements become RegleXML objects in dataset.Qualifications. Each RegleXML
 * carries mission, object, family, qualification, specialisation and level values, and FamilleList
 * turns the comma-separated Famille text into numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorreNor
{
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute("data-set", Namespace = "", IsNullable = false)]
    public class dataset
    {
        private RegleXML[] recordField;

        /// <summary>
        /// Each record child element of the root maps to one entry of this array.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("record")]
        public RegleXML[] Qualifications
        {
            get
            {
                return this.recordField;
            }
            set
            {
                this.recordField = value;
            }
        }
    }

    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class RegleXML
    {

        private int missionField;

        private int objetField;

        private string familleField;

        private int idQualificationField;

        private int idSpecialisationField;

        private int idNiveauField;

        private string valeurNiveauField;

        private string regroupementField;

        
        public int Mission
        {
            get
            {
                return this.missionField;
            }
            set
            {
                this.missionField = value;
            }
        }

        public int Objet
        {
            get
            {
                return this.objetField;
            }
            set
            {
                this.objetField = value;
            }
        }

        public string Famille
        {
            get
            {
                return this.familleField;
            }
            set
            {
                this.familleField = value;
            }
        }

        /// <summary>
        /// Parsed again on every read, so changing the returned list does not change Famille:
        /// "3,5,8" gives [3, 5, 8], and null or empty Famille gives an empty list. int.Parse
        /// accepts spaces around a number, but an empty piece, as in "3,,8", or any non-number
        /// throws FormatException.
        /// </summary>
        public List<int> FamilleList
        {
            get
            {
                var familleList = new List <int> ();
                if (!String.IsNullOrEmpty(this.Famille))
                {
                    familleList = this.Famille.Trim().Split(',').Select(x => int.Parse(x)).ToList();
                }

                return familleList;
            }
        }


        public int idQualification
        {
            get
            {
                return this.idQualificationField;
            }
            set
            {
                this.idQualificationField = value;
            }
        }

        public int idSpecialisation
        {
            get
            {
                return this.idSpecialisationField;
            }
            set
            {
                this.idSpecialisationField = value;
            }
        }

       
        public int idNiveau
        {
            get
            {
                return this.idNiveauField;
            }
            set
            {
                this.idNiveauField = value;
            }
        }


        public string ValeurNiveau
        {
            get
            {
                return this.valeurNiveauField;
            }
            set
            {
                this.valeurNiveauField = value;
            }
        }

        
        public string Regroupement
        {
            get
            {
                return this.regroupementField;
            }
            set
            {
                this.regroupementField = value;
            }
        }
    }
}
