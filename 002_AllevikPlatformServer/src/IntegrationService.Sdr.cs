/*
 * Builds SDR transfer packages from ERP data and sends them to the provider. SdrRun first builds
 * the packages, and without send it returns them as a preview. Sending resolves the service
 * address, takes the store lock, picks credentials and logs in. It then transfers each batch,
 * running Fresh before every step to confirm that authority, address and stored credentials are
 * unchanged. Each reply is audited under one attempt id, and failures are mapped to a started or
 * not-started message without any retry.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string SdrProgram="98-014-02";
    private System.Threading.Tasks.Task<IntegrationExportContext> SdrAuthority(string operation,System.Threading.CancellationToken ct)=>FinancialExportAccess(SdrProgram,ct,operation);
    /// <summary>
    /// The protector purpose includes the actor's scope, so credentials saved under one user and
    /// company cannot be unprotected under another.
    /// </summary>
    private SdrStore Sdr(Microsoft.Data.SqlClient.SqlConnection db,IntegrationExportContext actor)=>new(db,actor,databaseSettings.CommandTimeoutSeconds,dataProtection.CreateProtector("Allevik.Sdr.Credentials.v1:"+actor.Actor.Scope));
    /// <summary>
    /// Compares the Bank value of the original context with a fresh one derived under the given
    /// operation.
    /// </summary>
    private async System.Threading.Tasks.Task SdrReauthorize(IntegrationExportContext expected,string operation,System.Threading.CancellationToken ct)
    {
        var expectedBank=expected.Bank;
        var current=await SdrAuthority(operation,ct);
        OperationAuthorityScope.Demand(expectedBank,current.Bank);
    }

    internal async System.Threading.Tasks.Task<object> SdrContext(System.Threading.CancellationToken ct)
    {
        var actor=await SdrAuthority("Oku",ct);
        using var db=formMenu.SirketBaglantisiOlustur();await db.OpenAsync(ct);
        // The credentials are read only to report the user name, whether a password exists, and
        // the version.
        var credentials=await Sdr(db,actor).Credentials(ct);
        var categories=await SqlRowReader.Read(db,null,"SELECT Kategorikodu id,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY ID",databaseSettings.CommandTimeoutSeconds,ct,("@company",actor.Company));
        await SdrReauthorize(actor,"Oku",ct);
        // password is a boolean telling whether one is stored, never the value itself; the range
        // starts on January 1 of the current year.
        return new{scope=actor.Actor.Scope,user=credentials.UserName,password=credentials.Password!="",version=credentials.Version,save=await identityService.CustomerPermission(formMenu.AktifKullanici!,"Duzenle",ct,SdrProgram),categories,start=new DateTime(OrderImportService.Today.Year,1,1),end=OrderImportService.Today,department=actor.Actor.Department};
    }

    internal async System.Threading.Tasks.Task<object> SdrRun(SdrCommand input,bool send,System.Threading.CancellationToken ct,Func<object,System.Threading.Tasks.Task>? progress=null,System.Net.Http.HttpClient? client=null)
    {
        var actor=await SdrAuthority("Oku",ct);
        // A scope from another session is denied before any data is read.
        if(input.Scope!=actor.Actor.Scope)throw new ErpAccessDeniedException();
        using var db=formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store=Sdr(db,actor);
        // prepared is kept so that a rebuild just before sending can be compared with it.
        var prepared=await store.Build(input,ct);
        if(!send)
        {
            await SdrReauthorize(actor,"Oku",ct);
            // The preview lists each batch with its field schema and its rows formatted by
            // ErpImportPresentation.Value, after a re-check of authority.
            return new{batches=prepared.Batches.Select(b=>new{operation=b.Operation,title=b.Label,count=b.Rows.Count,fields=SdrPayloadSchema.Fields[b.ItemType].Select(f=>new{name=f.Name,kind=f.Kind}),rows=b.Rows.Select(r=>r.ToDictionary(p=>p.Key,p=>Allevik.Platform.Application.ErpImportPresentation.Value(p.Value)))}),warnings=prepared.Warnings,message="Açılım SDR paketleri hazırlandı."};
        }
        using var system=formMenu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        // Reads the company's SdrServiceUrl. A missing company row is denied, and an empty value
        // falls back to a built-in default address.
        async Task<string> Address()
        {
            var rows=await SqlRowReader.Read(system,null,"SELECT SdrServiceUrl FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",databaseSettings.CommandTimeoutSeconds,ct,("@id",actor.CompanyId),("@company",actor.Company));
            var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
            var value=SdrStore.S(row,"SdrServiceUrl");return value==""?"http://bys.acilimsoft.com/SDR_Services.asmx":value;
        }
        var address=await Address();
        // The resolved address is passed to FourIntegrationCompany.Address before the lock is
        // taken.
        FourIntegrationCompany.Address(address);
        await store.Lock(ct);
        try
        {
            var credentials=await store.Credentials(ct);
            // Values supplied in the request win; null means the stored value is used.
            var user=input.UserName??credentials.UserName;
            var password=input.Password??credentials.Password;
            // Saving needs Duzenle, which is checked once here and again by the store through the
            // callback. Afterwards the variable holds the credentials returned by the save.
            if(input.SaveCredentials)
            {
                await SdrReauthorize(actor,"Duzenle",ct);
                credentials=await store.SaveCredentials(new(user,password,input.CredentialVersion??""),t=>SdrReauthorize(actor,"Duzenle",t),ct);
            }
            // A supplied client belongs to the caller. Otherwise one with redirects off and a
            // three-minute timeout is created here and disposed.
            using var http=client is null?new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(3)}:null;
            var remote=new SdrClient(new IntegrationSoapClient(client??http!),address,user,password);
            var attempt=Guid.NewGuid().ToString("N");
            // acknowledged and rejected count definite replies; started becomes true once the
            // first batch is about to be sent.
            var result=new List<object>();var acknowledged=0;var rejected=0;var started=false;var complete=false;
            // Fresh re-checks authority and the address. It compares the stored user name and
            // password only for values that were taken from storage.
            async Task Fresh()
            {
                await SdrReauthorize(actor,"Oku",ct);
                if(address!=await Address()||input.UserName is null&&(await store.Credentials(ct)).UserName!=user||input.Password is null&&(await store.Credentials(ct)).Password!=password)throw new Allevik.Platform.Application.CardRuleException("Açılım SDR bağlantı tanımı değişti. Yeniden başlatın.");
            }
            await Fresh();
            // A rebuild must hash the same as the prepared packages; otherwise ERP data changed
            // since they were built.
            var fresh=await store.Build(input,ct);
            if(IntegrationRecordValues.Hash(fresh)!=IntegrationRecordValues.Hash(prepared))throw new Allevik.Platform.Application.CardRuleException("ERP verisi hazırlanırken değişti. Yeniden başlatın.");
            // START is written before login, so every later audit entry follows a start entry.
            await store.Audit(attempt,"START",ct);
            try
            {
                await remote.Login(ct);
                // Progress assumes eight steps: login, the batches, and completion.
                if(progress is not null)await progress(new{stage="progress",message="SDR oturum yanıtı alındı",completed=1,total=8});
                foreach(var batch in prepared.Batches)
                {
                    // started is set only after Fresh passes, so a failed check before the first
                    // batch counts as not started.
                    await Fresh();started=true;
                    bool? reply=await remote.Transfer(batch,ct);
                    // A null reply counts neither as acknowledged nor as rejected.
                    if(reply==true)acknowledged++;if(reply==false)rejected++;
                    // Batch audits use CancellationToken.None, so a cancellation cannot skip the
                    // record of a batch that was sent.
                    await store.Audit(attempt,batch.Operation+(reply==true?" SUCCESS":reply==false?" REJECTED":" ACK_UNKNOWN"),CancellationToken.None);
                    result.Add(new{operation=batch.Operation,title=batch.Label,count=batch.Rows.Count,status=reply==true?"success":reply==false?"rejected":"unknown",detail=reply==true?"Aktarıldı":reply==false?"Sağlayıcı reddetti":"Yanıt alındı; kesin sonuç belirtilmedi"});
                    if(progress is not null)await progress(new{stage="progress",message=batch.Label+" yanıtı alındı",completed=result.Count+1,total=8});
                }
                await Fresh();
                bool? closing=await remote.Complete(ct);if(closing==true)acknowledged++;if(closing==false)rejected++;
                // The run is complete only with seven true replies across the batches and the
                // closing call. For example, one null batch reply leaves six, and the status is
                // then UNKNOWN unless some reply was false.
                complete=acknowledged==7;
                await store.Audit(attempt,complete?"SUCCESS":rejected>0?"PARTIAL_OR_REJECTED":"UNKNOWN",CancellationToken.None);
                if(progress is not null)await progress(new{stage="progress",message="SDR tamamlama yanıtı alındı",completed=8,total=8});
            }
            catch(Exception exception)
            {
                // The failure is audited as UNKNOWN once sending has begun, or as LOGIN_FAILED
                // before that; SQL errors from this write are swallowed.
                try{await store.Audit(attempt,started?"UNKNOWN":"LOGIN_FAILED",CancellationToken.None);}
                catch(Microsoft.Data.SqlClient.SqlException){}
                // A cancellation of this request propagates unchanged.
                if(ct.IsCancellationRequested&&exception is OperationCanceledException)throw;
                // Rule errors raised before the first batch keep their own message.
                if(!started&&exception is Allevik.Platform.Application.CardRuleException)throw;
                // Every other failure becomes a 502 whose text depends on whether packages may
                // already have been received.
                throw new Allevik.Platform.Application.CardRuleException(started?"Açılım SDR gönderimi tamamlanamadı; bazı paketler alınmış olabilir. Sağlayıcıdaki sonucu kontrol edebilirsiniz. Otomatik tekrar yapılmadı.":"Açılım SDR oturumuna erişilemedi. Bağlantı tanımını kontrol edin.",502);
            }
            return new{result,warnings=prepared.Warnings,complete,message=complete?"Açılım SDR aktarımı tamamlandı.":rejected>0?"SDR adımları tamamlandı; bazı paketler sağlayıcı tarafından reddedildi. Ayrıntıları kontrol edin.":"Açılım SDR paketleri gönderildi; sağlayıcı yanıtı kesin sonuç belirtmiyor. Sağlayıcı kayıtlarından kontrol edebilirsiniz."};
        }
        finally{await store.Unlock();}
    }
}
