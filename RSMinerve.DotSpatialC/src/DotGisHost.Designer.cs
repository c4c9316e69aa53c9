namespace RSMinerve.DotSpatialC
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Windows.Forms;
    using DotSpatial.Controls;
    using DotSpatial.Data;
    using DotSpatial.Serialization;
    using DotSpatial.Symbology;
    using DotSpatial.Topology;
    using System.Collections.Concurrent;

#pragma warning disable IDE1006 // Styles d'affectation de noms

    partial class DotGis
    {

        /// <summary> 
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
 
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composant

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.Legend1 = new  DotSpatial.Controls.Legend();
            this.EtiquetaX = new System.Windows.Forms.Label();
            this.Label1 = new System.Windows.Forms.Label();
            this.Map1 = new  DotSpatial.Controls.Map();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point( 0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.Legend1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.EtiquetaX);
            this.splitContainer1.Panel2.Controls.Add(this.Label1);
            this.splitContainer1.Panel2.Controls.Add(this.Map1);
            this.splitContainer1.Size = new System.Drawing.Size(800, 380);
            this.splitContainer1.SplitterDistance = 300;
            this.splitContainer1.SplitterWidth = 2;
            this.splitContainer1.TabIndex = 0;
            // 
            // Legend1
            // 
            this.Legend1.BackColor = System.Drawing.Color.White;
            this.Legend1.ControlRectangle = new System.Drawing.Rectangle( 0, 0, 300, 380);
            this.Legend1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Legend1.DocumentRectangle = new System.Drawing.Rectangle( 0, 0, 187, 428);
            this.Legend1.HorizontalScrollEnabled = true;
            this.Legend1.Indentation = 30;
            this.Legend1.IsInitialized = false;
            this.Legend1.Location = new System.Drawing.Point( 0, 0);
            this.Legend1.MinimumSize = new System.Drawing.Size( 5, 5);
            this.Legend1.Name = "Legend1";
            this.Legend1.ProgressHandler = null;
            this.Legend1.ResetOnResize = false;
            this.Legend1.SelectionFontColor = System.Drawing.Color.Black;
            this.Legend1.SelectionHighlight = System.Drawing.Color.FromArgb(215, 238, 252);
            this.Legend1.Size = new System.Drawing.Size(300, 380);
            this.Legend1.TabIndex = 0;
            this.Legend1.Text = "Legend1";
            this.Legend1.VerticalScrollEnabled = true;
            this.Legend1.OrderChanged += this.Legend1_OrderChanged;
            this.Legend1.Click += this.Legend1_Click;
            this.Legend1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Map1_KeyDown);
            // 
            // EtiquetaX
            // 
            this.EtiquetaX.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.EtiquetaX.AutoSize = true;
            this.EtiquetaX.BackColor = System.Drawing.Color.Transparent;
            this.EtiquetaX.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EtiquetaX.Location = new System.Drawing.Point( 86, 363);
            this.EtiquetaX.Name = "EtiquetaX";
            this.EtiquetaX.Size = new System.Drawing.Size( 19, 13);
            this.EtiquetaX.TabIndex = 7;
            this.EtiquetaX.Text = "...";
            // 
            // Label1
            // 
            this.Label1.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.Label1.AutoSize = true;
            this.Label1.BackColor = System.Drawing.Color.Transparent;
            this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Label1.Location = new System.Drawing.Point( 5, 363);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size( 78, 13);
            this.Label1.TabIndex = 6;
            this.Label1.Text = "Coordinates:";
            // 
            // Map1
            // 
            this.Map1.AllowDrop = true;
            this.Map1.BackColor = System.Drawing.Color.White;
            this.Map1.CollectAfterDraw = false;
            this.Map1.CollisionDetection = false;
            this.Map1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Map1.ExtendBuffer = false;
            this.Map1.FunctionMode = FunctionMode.None;
            this.Map1.IsBusy = false;
            this.Map1.IsZoomedToMaxExtent = false;
            this.Map1.Legend = this.Legend1;
            this.Map1.Location = new System.Drawing.Point( 0, 0);
            this.Map1.Name = "Map1";
            this.Map1.ProgressHandler = null;
            this.Map1.ProjectionModeDefine = ActionMode.Prompt;
            this.Map1.ProjectionModeReproject = ActionMode.Prompt;
            this.Map1.RedrawLayersWhileResizing = false;
            this.Map1.SelectionEnabled = true;
            this.Map1.Size = new System.Drawing.Size(498, 380);
            this.Map1.TabIndex = 0;
            this.Map1.ZoomOutFartherThanMaxExtent = false;
            this.Map1.Resized += this.Map1_Resized;
            this.Map1.Click += new System.EventHandler(this.Map1_Click);
            this.Map1.Paint += this.Map1_Paint;
            this.Map1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Map1_KeyUp);
            this.Map1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Map1_MouseDown);
            this.Map1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Map1_MouseMove);
            this.Map1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Map1_MouseUp);
            this.Map1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.Map1_PreviewKeyDown);
            // 
            // DotGis
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "DotGis";
            this.Size = new System.Drawing.Size(800, 380);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.SplitContainer splitContainer1;
        private DotSpatial.Controls.Map Map1;
        private DotSpatial.Controls.Legend Legend1;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.Label EtiquetaX;
        #endregion

        /// <summary>
        /// Legend delegate function, to add when any things are selected in the Legend
        /// </summary>
        /// <param name="sender">DotGis class object, containing Legend instance</param>
        /// <param name="e">DotGis delegated method and event linked with the Legend instance</param>
        public delegate void EventHandler(object sender, EventArgs e);
    }
}
