/*
 * Runs a request wizard of steps 0 to 12 on one page, with photo capture and a polled test along
 * the way. The PageIndex setter shows only the grid for the new step and relabels the Back and
 * Next buttons, and it refuses a forward move unless ValidateRequest passes for the step being
 * left. Next and Back choose each step's transition: they submit the shared mRequest through
 * SubmitSVR, or its photos through SubmitSVRPhotos, before advancing, run the test at step 10 and
 * take the signature at step 11. A captured photo goes through CapturePhotoAsync, which fixes its
 * rotation and then compresses it, and is handed to SvrApi.SetActivePhoto. Api_PhotoTaken stores
 * photo bytes by type number into mRequest and into both the step and summary images. TestSVR,
 * Polled, Next and Back share the test state in mTest, mTimer, mTestResults and mTestOverride.
 */
using Commissioning;
using Commissioning.Models;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace TeltaBex;

public partial class SVRRequestPage : ContentPage
{
    /// <summary>
    /// The getter only reads mPageIndex, so reading PageIndex never triggers validation.
    /// </summary>
    private int PageIndex
    {
        get => mPageIndex;
        set
        {
            // This runs before the guard, so frmActivate is hidden even when a forward move is
            // refused.
            frmActivate.IsVisible = false;
            // Moving back, or setting the same value, is always accepted; moving forward validates
            // the current step, not the target. For example, going from 3 to 4 calls
            // ValidateRequest(3), while going from 4 to 2 calls nothing. Setting the current value
            // again just redraws the step.
            if (value <= mPageIndex || (mPageIndex < value && ValidateRequest(mPageIndex)))
            {
                // Every step grid is hidden first so that at most one is visible after the switch
                // below; an index outside 0 to 12 leaves them all hidden.
                ThatchamGrid0.IsVisible = false;
                ThatchamGrid01.IsVisible = false;
                ThatchamGrid1.IsVisible = false;
                ThatchamGrid6.IsVisible = false;
                ThatchamGrid7.IsVisible = false;
                ThatchamGrid8.IsVisible = false;
                ThatchamGrid9.IsVisible = false;
                ThatchamGrid10.IsVisible = false;
                ThatchamGrid11.IsVisible = false;
                ThatchamSummary.IsVisible = false;
                ThatchamResult.IsVisible = false;
                ThatchamTest.IsVisible = false;
                ThatchamSig.IsVisible = false;

                // btnInstall is hidden on every step change, and no branch of this setter shows it
                // again.
                btnInstall.IsVisible = false;
                btnBack.Text = "Back";

                // mPageIndex must be stored before both switches, because they branch on it.
                mPageIndex = value;
                switch (mPageIndex)
                {
                    case 0:
                        btnBack.Text = "Cancel";
                        ThatchamGrid0.IsVisible = true;
                        break;
                    case 1:
                        ThatchamGrid01.IsVisible = true;
                        // Focus places the cursor in the first entry field of the step that has
                        // just been shown.
                        txtCustomerName.Focus();
                        break;
                    case 2:
                        ThatchamGrid1.IsVisible = true;
                        txtReg.Focus();
                        break;
                    case 3:
                        ThatchamGrid6.IsVisible = true;
                        break;
                    case 4:
                        ThatchamGrid7.IsVisible = true;
                        break;
                    case 5:
                        ThatchamGrid8.IsVisible = true;
                        break;
                    case 6:
                        ThatchamGrid9.IsVisible = true;
                        txtContact1Name.Focus();
                        break;
                    case 7:
                        ThatchamGrid10.IsVisible = true;
                        txtContact2Name.Focus();
                        break;
                    case 8:
                        ThatchamGrid11.IsVisible = true;
                        txtContact3Name.Focus();
                        break;
                    case 9:
                        ThatchamSummary.IsVisible = true;
                        break;
                    case 10:
                        ThatchamTest.IsVisible = true;
                        break;
                    case 11:
                        ThatchamSig.IsVisible = true;
                        break;
                    case 12:
                        ThatchamResult.IsVisible = true;
                        break;
                }

                // The warning background is restored on every redraw, before the per-step button
                // layout is chosen.
                btnBack.SetDynamicResource(VisualElement.BackgroundColorProperty, "WarningColor");
                switch (mPageIndex)
                {
                    case 9:
                        btnNext.Text = "Test & Submit";
                        btnNext.IsVisible = true;
                        // A column span of 1 leaves the second grid column free for btnNext.
                        Grid.SetColumnSpan(btnBack, 1);
                        break;
                    case 10:
                        btnBack.Text = "Cancel Test";
                        btnNext.Text = "Continue";
                        // Shown by Polled once the test has passed or is overridden.
                        btnNext.IsVisible = false;
                        Grid.SetColumnSpan(btnBack, 1);
                        btnBack.SetDynamicResource(Button.BackgroundColorProperty, "WarningColor");
                        break;
                    case 11:
                        btnBack.Text = "Back";
                        btnNext.Text = "Submit";
                        btnNext.IsVisible = true;
                        Grid.SetColumnSpan(btnBack, 1);
                        btnBack.SetDynamicResource(Button.BackgroundColorProperty, "WarningColor");
                        break;
                    case 12:
                        btnBack.Text = "Done";
                        btnNext.IsVisible = false;
                        // Step 12 hides btnNext, so btnBack spans both columns and fills the
                        // button row.
                        Grid.SetColumnSpan(btnBack, 2);
                        break;
                    default:
                        btnBack.Text = "Back";
                        btnNext.IsVisible = true;
                        btnNext.Text = "Next";
                        Grid.SetColumnSpan(btnBack, 1);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Type numbers 1 and 2 are the registration photos, and 3 to 7 are install photos 1 to 5;
    /// install photo n arrives as type n + 2. A null photo clears the step preview and the summary
    /// preview, and a non-null photo fills both. In every branch, mRequest receives the bytes
    /// (including null) and the matching Base64Guid string is set to empty.
    /// </summary>
    private async void Api_PhotoTaken(byte[] Photo, int PhotoType)
    {
        try
        {
            switch (PhotoType)
            {
                case 3:
                    if (Photo == null)
                    {
                        imgPhoto1.Source = null;
                        imgPhoto1.IsVisible = false;
                        imgSummaryPhoto3.Source = null;
                    }
                    else
                    {
                        // FromStream keeps a factory that wraps the same byte array in a new
                        // MemoryStream each time it is called, so the summary image can share this
                        // source.
                        imgPhoto1.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgPhoto1.IsVisible = true;
                        imgSummaryPhoto3.Source = imgPhoto1.Source;
                    }
                    mRequest.InstallPhoto1 = Photo;
                    mRequest.InstallPhoto1Base64Guid = "";
                    // ScrollToAsync is not awaited, so the scroll runs on while the handler
                    // returns.
                    scrInstall.ScrollToAsync(imgCamera1, ScrollToPosition.Center, false);
                    break;
                case 4:
                    if (Photo == null)
                    {
                        imgPhoto2.Source = null;
                        imgPhoto2.IsVisible = false;
                        imgSummaryPhoto4.Source = null;
                    }
                    else
                    {
                        imgPhoto2.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgPhoto2.IsVisible = true;
                        imgSummaryPhoto4.Source = imgPhoto2.Source;
                    }
                    mRequest.InstallPhoto2 = Photo;
                    mRequest.InstallPhoto2Base64Guid = "";
                    scrInstall.ScrollToAsync(imgCamera2, ScrollToPosition.Center, false);
                    break;
                case 5:
                    if (Photo == null)
                    {
                        imgPhoto3.Source = null;
                        imgPhoto3.IsVisible = false;
                        imgSummaryPhoto5.Source = null;
                    }
                    else
                    {
                        imgPhoto3.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgPhoto3.IsVisible = true;
                        imgSummaryPhoto5.Source = imgPhoto3.Source;
                    }
                    mRequest.InstallPhoto3 = Photo;
                    mRequest.InstallPhoto3Base64Guid = "";
                    scrInstall.ScrollToAsync(imgCamera3, ScrollToPosition.Center, false);
                    break;
                case 6:
                    if (Photo == null)
                    {
                        imgPhoto4.Source = null;
                        imgPhoto4.IsVisible = false;
                        imgSummaryPhoto6.Source = null;
                    }
                    else
                    {
                        imgPhoto4.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgPhoto4.IsVisible = true;
                        imgSummaryPhoto6.Source = imgPhoto4.Source;
                    }
                    mRequest.InstallPhoto4 = Photo;
                    mRequest.InstallPhoto4Base64Guid = "";
                    scrInstall.ScrollToAsync(imgCamera4, ScrollToPosition.Center, false);
                    break;
                case 7:
                    if (Photo == null)
                    {
                        imgPhoto5.Source = null;
                        imgPhoto5.IsVisible = false;
                        imgSummaryPhoto7.Source = null;
                    }
                    else
                    {
                        imgPhoto5.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgPhoto5.IsVisible = true;
                        imgClearPhoto5.IsVisible = true;
                        imgSummaryPhoto7.Source = imgPhoto5.Source;
                    }
                    mRequest.InstallPhoto5 = Photo;
                    mRequest.InstallPhoto5Base64Guid = "";
                    scrInstall.ScrollToAsync(imgCamera5, ScrollToPosition.Center, false);
                    break;
                case 1:
                    if (Photo == null)
                    {
                        imgRegPhoto1.Source = null;
                        imgSummaryPhoto1.Source = null;
                    }
                    else
                    {
                        imgRegPhoto1.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgSummaryPhoto1.Source = imgRegPhoto1.Source;
                    }
                    mRequest.RegPhoto1 = Photo;
                    mRequest.RegPhoto1Base64Guid = "";
                    break;
                case 2:
                    if (Photo == null)
                    {
                        imgRegPhoto2.Source = null;
                        imgSummaryPhoto2.Source = null;
                    }
                    else
                    {
                        imgRegPhoto2.Source = ImageSource.FromStream(() => new MemoryStream(Photo));
                        imgSummaryPhoto2.Source = imgRegPhoto2.Source;
                    }
                    mRequest.RegPhoto2 = Photo;
                    mRequest.RegPhoto2Base64Guid = "";
                    break;
                // An unknown type returns without changing mRequest or any image.
                default:
                    return;
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Only when ClearSVRPhotos(3) returns true are the local preview, the summary image and the
    /// stored bytes cleared. The number matches the install photo 1 type used in Api_PhotoTaken.
    /// </summary>
    private async void imgClearPhoto1_Clicked(object sender, EventArgs e)
    {
        if (await ClearSVRPhotos(3))
        {
            imgPhoto1.Source = null;
            imgPhoto1.IsVisible = false;
            imgSummaryPhoto3.Source = null;
            mRequest.InstallPhoto1 = null;
        }
    }

    /// <summary>
    /// This is the same pattern as above, using type 4 for install photo 2.
    /// </summary>
    private async void imgClearPhoto2_Clicked(object sender, EventArgs e)
    {
        if (await ClearSVRPhotos(4))
        {
            imgPhoto2.Source = null;
            imgPhoto2.IsVisible = false;
            imgSummaryPhoto4.Source = null;
            mRequest.InstallPhoto2 = null;
        }
    }

    /// <summary>
    /// This is the same pattern, using type 5 for install photo 3.
    /// </summary>
    private async void imgClearPhoto3_Clicked(object sender, EventArgs e)
    {
        if (await ClearSVRPhotos(5))
        {
            imgPhoto3.Source = null;
            imgPhoto3.IsVisible = false;
            imgSummaryPhoto5.Source = null;
            mRequest.InstallPhoto3 = null;
        }
    }

    /// <summary>
    /// This is the same pattern, using type 6 for install photo 4.
    /// </summary>
    private async void imgClearPhoto4_Clicked(object sender, EventArgs e)
    {
        if (await ClearSVRPhotos(6))
        {
            imgPhoto4.Source = null;
            imgPhoto4.IsVisible = false;
            imgSummaryPhoto6.Source = null;
            mRequest.InstallPhoto4 = null;
        }
    }

    /// <summary>
    /// This is the same pattern, using type 7 for install photo 5.
    /// </summary>
    private async void imgClearPhoto5_Clicked(object sender, EventArgs e)
    {
        if (await ClearSVRPhotos(7))
        {
            imgPhoto5.Source = null;
            imgPhoto5.IsVisible = false;
            imgSummaryPhoto7.Source = null;
            mRequest.InstallPhoto5 = null;
        }
    }

    /// <summary>
    /// PhotoType is later passed to Api_PhotoTaken through SetActivePhoto. A cancelled or failed
    /// capture yields null, and nothing is forwarded.
    /// </summary>
    private async void TakePhoto(int PhotoType)
    {
        // lPhoto stays null unless capture returns bytes, and a null result is never forwarded.
        byte[] lPhoto = null;

        try
        {
            // The permission result is not inspected; the capture-support check below decides what
            // happens next.
            await App.RequestCameraPermissionAsync();

            if (MediaPicker.Default.IsCaptureSupported)
            {
                try
                {
                    // CapturePhotoAsync already returns the photo rotated upright and compressed,
                    // or null after showing its own toast.
                    lPhoto = await CapturePhotoAsync();
                    if (lPhoto != null)
                    {
                        App.Instance.Api.SvrApi.SetActivePhoto(lPhoto, PhotoType);
                    }

                    // The method returns here whether or not a photo was forwarded.
                    return;
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    // Feature is not supported on the device
                    return;
                }
                catch (PermissionException pEx)
                {
                    // Permissions not granted
                    return;
                }
                catch (Exception ex)
                {
                    return;
                }
            }
            else
                App.MakeToast("Camera not found or not allowed");
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Compress an image
    /// </summary>
    /// <param name="originalImageBytes"></param>
    /// <param name="targetFileSizeKB"></param>
    /// <param name="maxWidth"></param>
    /// <param name="maxHeight"></param>
    public byte[] CompressImage(byte[] originalImageBytes, int targetFileSizeKB, int maxWidth, int maxHeight)
    {
        // The input is decoded once. If the image exceeds either bound, both sides are scaled by
        // the smaller ratio. The result is then encoded as JPEG repeatedly, lowering the quality,
        // until it fits the size target. For example, a 4000×3000 photo with bounds of 1920×1080
        // gives ratios of 0.48 and 0.36; 0.36 is used, giving 1440×1080.
        using (var inputStream = new MemoryStream(originalImageBytes))
        using (var originalBitmap = SKBitmap.Decode(inputStream))
        {
            // Images already within the bounds keep their own size.
            int targetWidth = originalBitmap.Width;
            int targetHeight = originalBitmap.Height;

            if (originalBitmap.Width > maxWidth || originalBitmap.Height > maxHeight)
            {
                // Calculate aspect ratio and determine final dimensions
                float widthRatio = (float)maxWidth / originalBitmap.Width;
                float heightRatio = (float)maxHeight / originalBitmap.Height;
                float resizeRatio = Math.Min(widthRatio, heightRatio); // Use the smaller ratio to keep the aspect ratio

                // The int cast truncates, so a non-integer product is rounded down by up to one
                // pixel.
                targetWidth = (int)(originalBitmap.Width * resizeRatio);
                targetHeight = (int)(originalBitmap.Height * resizeRatio);
            }

            // Resize the image to the target dimensions if needed
            using (var resizedBitmap = originalBitmap.Resize(new SKImageInfo(targetWidth, targetHeight), SKFilterQuality.Medium))
            {
                // Compress the resized image
                int quality = 100; // Start at high quality and decrease as necessary
                byte[] imageBytes;

                // The quality runs 100, 95, …, 15: after the encode at 15, the quality drops to 10
                // and the loop ends. That allows at most 18 encodes. The last result is returned
                // even if it is still above targetFileSizeKB × 1024 bytes, which is 460800 bytes
                // for the 450 KB target used by CapturePhotoAsync.
                do
                {
                    using (var image = SKImage.FromBitmap(resizedBitmap))
                    using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
                    {
                        imageBytes = data.ToArray();
                        quality -= 5; // Decrement quality to reduce file size iteratively
                    }
                } while (imageBytes.Length > (targetFileSizeKB * 1024) && quality > 10); // Avoid infinite loop

                return imageBytes;
            }
        }
    }

    /// <summary>
    /// Reads the orientation origin through SKCodec and redraws the decoded pixels rotated onto a
    /// new bitmap, then encodes that bitmap as JPEG at quality 100. The three handled origins map
    /// to 180, 90 and 270 degrees clockwise. Any other origin, or a null codec, gives 0, and the
    /// input bytes are returned as they are.
    /// </summary>
    public byte[] AdjustOrientation(byte[] imageBytes)
    {
        // Decode the image to a Skia bitmap
        using (var inputStream = new MemoryStream(imageBytes))
        using (var originalBitmap = SKBitmap.Decode(inputStream))
        {
            ;
            // Decode and rotate
            using (var image = SKBitmap.Decode(imageBytes))
            using (var stream = new SKManagedStream(new MemoryStream(imageBytes)))
            using (var codec = SKCodec.Create(stream))
            {
                int rotationAngle = codec?.Origin switch
                {
                    SKCodecOrigin.BottomRight => 180,
                    SKCodecOrigin.RightTop => 90,
                    SKCodecOrigin.LeftBottom => 270,
                    _ => 0
                };

                // If no rotation is needed, return the original image
                if (rotationAngle == 0)
                {
                    return imageBytes;
                }

                SKBitmap rotatedImage;
                switch (rotationAngle)
                {
                    case 180: // Rotate 180 degrees
                        // The 180-degree case keeps the size. Translating by (W, H) and then
                        // rotating maps a pixel (x, y) to (W − x, H − y).
                        var flippedImageInfo = new SKImageInfo(originalBitmap.Width, originalBitmap.Height);
                        rotatedImage = new SKBitmap(flippedImageInfo);
                        var flippedCanvas = new SKCanvas(rotatedImage);
                        flippedCanvas.Translate(flippedImageInfo.Width, flippedImageInfo.Height);
                        flippedCanvas.RotateDegrees(180);
                        flippedCanvas.DrawBitmap(originalBitmap, 0, 0);
                        flippedCanvas.Dispose();
                        break;

                    case 90: // Rotate 90 degrees clockwise
                        // Width and height swap. Translating by the new width (the old height) and
                        // then rotating 90 degrees maps (x, y) to (H − y, x), so the image stays
                        // on the canvas.
                        var rotated90ImageInfo = new SKImageInfo(originalBitmap.Height, originalBitmap.Width);
                        rotatedImage = new SKBitmap(rotated90ImageInfo);
                        var canvas90 = new SKCanvas(rotatedImage);
                        canvas90.Translate(rotated90ImageInfo.Width, 0);
                        canvas90.RotateDegrees(90);
                        canvas90.DrawBitmap(originalBitmap, 0, 0);
                        canvas90.Dispose();
                        break;

                    case 270: // Rotate 270 degrees clockwise
                        // Width and height swap. Translating down by the new height (the old
                        // width) and then rotating 270 degrees maps (x, y) to (y, W − x).
                        var rotated270ImageInfo = new SKImageInfo(originalBitmap.Height, originalBitmap.Width);
                        rotatedImage = new SKBitmap(rotated270ImageInfo);
                        var canvas270 = new SKCanvas(rotatedImage);
                        canvas270.Translate(0, rotated270ImageInfo.Height);
                        canvas270.RotateDegrees(270);
                        canvas270.DrawBitmap(originalBitmap, 0, 0);
                        canvas270.Dispose();
                        break;

                    default:
                        throw new InvalidOperationException("Unknown orientation in image metadata.");
                }

                // Encode the rotated image
                using (rotatedImage)
                using (var outputStream = new MemoryStream())
                {
                    // Only the pixels are encoded, so the output is upright in its pixel data.
                    rotatedImage.Encode(outputStream, SKEncodedImageFormat.Jpeg, 100);
                    return outputStream.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Returns null when capture is unsupported, when the user cancels (photo is null), or when any
    /// step throws; the last case shows a toast.
    /// </summary>
    async Task<byte[]> CapturePhotoAsync()
    {
        byte[] lResult = null;

        if (MediaPicker.Default.IsCaptureSupported)
        {
            try
            {
                var photo = await MediaPicker.Default.CapturePhotoAsync();

                if (photo != null)
                {
                    using (var stream = await photo.OpenReadAsync())
                    {
                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            await stream.CopyToAsync(memoryStream);

                            lResult = memoryStream.ToArray();

                            // Rotation comes before CompressImage, which decodes and re-encodes
                            // the pixels. Compression bounds the image at 1920×1080 and about 450
                            // KB.
                            lResult = AdjustOrientation(lResult);

                            lResult = CompressImage(lResult, 450, 1920, 1080);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.MakeToast("Unable to take the photo, please try again");
            }
        }

        return lResult;

    }

    /// <summary>
    /// TakePhoto is async void and is not awaited, so this handler returns straight away. Type 3 is
    /// install photo 1.
    /// </summary>
    private async void TakePhoto3_Tapped(object sender, EventArgs e)
    {
        TakePhoto(3);
    }

    private async void TakePhoto4_Tapped(object sender, EventArgs e)
    {
        TakePhoto(4);
    }

    private async void TakePhoto5_Tapped(object sender, EventArgs e)
    {
        TakePhoto(5);
    }

    private async void TakePhoto6_Tapped(object sender, EventArgs e)
    {
        TakePhoto(6);
    }

    private async void TakePhoto7_Tapped(object sender, EventArgs e)
    {
        TakePhoto(7);
    }

    /// <summary>
    /// Type 1 is registration photo 1, and type 2 (below) is registration photo 2.
    /// </summary>
    private async void TakeRegPhoto1_Tapped(object sender, EventArgs e)
    {
        TakePhoto(1);
    }

    private async void TakeRegPhoto2_Tapped(object sender, EventArgs e)
    {
        TakePhoto(2);
    }

    /// <summary>
    /// Returns the FileResult's read stream, which the caller must dispose. newFile is computed but
    /// not used.
    /// </summary>
    async Task<Stream> LoadPhotoAsync(FileResult photo)
    {
        var newFile = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
        return await photo.OpenReadAsync();
    }

    /// <summary>
    /// Copies the picked file into the cache directory under its own file name and returns that
    /// path, or null if any step throws. File.Create overwrites an existing file with the same
    /// name.
    /// </summary>
    async Task<string> SavePhoto(FileResult Photo)
    {
        string lResult = null;

        try
        {
            // save the file into local storage
            lResult = Path.Combine(FileSystem.CacheDirectory, Photo.FileName);
            using (var stream = await Photo.OpenReadAsync())
            using (var newStream = File.Create(lResult))
                 await stream.CopyToAsync(newStream);
        }
        catch (Exception ex)
        {
            lResult = null;
        }

        return lResult;
    }

    /// <summary>
    /// Each step has its own advance rule. Most branches advance only after a successful server
    /// call, and the PageIndex setter then validates the step being left once more.
    /// </summary>
    private async Task Next()
    {
        switch (mPageIndex)
        {
            case 0:
                // The approval type is copied only when an item is selected, but the insurance
                // text is always copied, even when it is empty.
                if (cmbApprovalType.SelectedIndex > -1)
                {
                    mRequest.SVRTypeRowID = (cmbApprovalType.SelectedItem as SVRAvailableTypes).RowID;
                    mRequest.tType = (cmbApprovalType.SelectedItem as SVRAvailableTypes).ReqType;
                }
                mRequest.InsuranceCompany = txtCustomnerInsurance.Text;
                if (!ValidateRequest(PageIndex))
                    break;
                if (await SubmitSVR(mRequest))
                {
                    // In this branch PageIndex is always 0, so InitialForm becomes true. It is set
                    // only after SubmitSVR has returned.
                    if (PageIndex == 0)
                        mRequest.InitialForm = true;
                    else
                        mRequest.InitialForm = false;

                    // Because this is a forward move, the setter runs ValidateRequest(0) a second
                    // time.
                    PageIndex++;
                }
                break;
            case 9:
                // A read-only request at the summary turns Next into a cancel action: after
                // confirmation, a successful CancelSVRRequest returns home.
                if (mReadOnly)
                {
                    if (await MessageBox.YesNoPrompt("Cancel Pending Approval", "This will cancel the current request which has already been submitted. Are you sure you want to cancel?"))
                    {
                        if (await App.Instance.Api.SvrApi.CancelSVRRequest(mRequest))
                            GoHome();
                    }
                }
                else
                {
                    // Going to step 10 only after TestSVR returns true means the poll timer
                    // already exists when the test step appears.
                    if (await TestSVR())
                        PageIndex = 10;
                }
                break;
            case 10:
                // The timer is stopped before leaving the test step so that Polled no longer
                // touches the buttons.
                if (mTimer != null)
                    mTimer.Stop();
                PageIndex++;
                break;
            case 11:
                // A new signature is read only when lines were drawn and the request is editable.
                // Otherwise, any SignatureSubmit already on mRequest is kept and satisfies the
                // check below.
                if (DrawBoard.Lines.Count > 0 && !mReadOnly)
                {
                    var lSignature = ImageView.Source as StreamImageSource;
                    if (lSignature != null)
                    {
                        using var lSignatureStream = await lSignature.Stream(CancellationToken.None);
                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            await lSignatureStream.CopyToAsync(memoryStream);

                            mRequest.SignatureSubmit = new SVRSignatureModel()
                            {
                                Base64 = System.Convert.ToBase64String(memoryStream.ToArray()),
                            };
                        }
                    }
                }

                // The checks run in order (signature, then name, then the agreement switch) and
                // stop at the first failure, so only one message is shown at a time.
                if (mRequest.SignatureSubmit == null)
                {
                    MessageBox.Show("", "Please provide a signature");
                    break;
                }

                if (string.IsNullOrEmpty(txtCompletedBy.Text))
                {
                    MessageBox.Show("", "Please enter a completed by name");
                    break;
                }

                if (!chkSig.IsToggled)
                {
                    MessageBox.Show("", "Please tick the switch to indicate you agree that all the information provided is correct");
                    break;
                }

                mRequest.CompletedBy = txtCompletedBy.Text;
                mRequest.InstallationCompletedBy = txtCompletedBy.Text;
                mRequest.CorrectToMyKnowledge = true;
                mRequest.ReadyForApproval = true;

                if (await SubmitSVR(mRequest))
                {
                    // Moving to 12 from 11 still goes through ValidateRequest(11) in the setter.
                    // The photo upload's result is ignored.
                    PageIndex = 12;
                    await SubmitSVRPhotos(0);
                }
                else
                {
                    // Setting the current index again just redraws step 11 with its Submit button.
                    PageIndex = 11;
                }
                break;
            case 3:
                // Steps 3 to 5 are the photo steps, so they advance after SubmitSVRPhotos succeeds
                // instead of after SubmitSVR.
                if (await SubmitSVRPhotos(0))
                    PageIndex++;
                break;
            case 4:
                if (await SubmitSVRPhotos(0))
                    PageIndex++;
                break;
            case 5:
                if (await SubmitSVRPhotos(0))
                    PageIndex++;
                break;
            default:
                // The result here is ignored; a failed validation is caught by the setter, which
                // refuses the forward move after the submit.
                ValidateRequest(PageIndex);
                if (await SubmitSVR(mRequest))
                {
                    if (PageIndex == 0)
                        mRequest.InitialForm = true;
                    else
                        mRequest.InitialForm = false;

                    PageIndex++;
                }
                break;
        }
        // StepProgress runs after every branch, including those that stopped early with a message.
        StepProgress();
    }

    /// <summary>
    /// Step 0 leaves the wizard, and step 12 closes the modal page. Step 10 goes back to 9 only if
    /// the test has completed or the user confirms the abort. Every other step moves back by one,
    /// which the setter accepts without validation.
    /// </summary>
    private async Task Back()
    {
        if (mPageIndex == 0)
        {
            GoHome();
        }
        else
        {
            // From the summary page, a read-only request returns to the SVR home page rather than
            // the previous one.
            if (mPageIndex == 9)
            {
                if (mReadOnly)
                    GoHome();
                else
                    PageIndex--;
            }
            else if (mPageIndex == 10)
            {
                // A completed test needs no confirmation, so it steps back and stops the timer.
                if (mTest.Completed)
                {
                    PageIndex--;
                    if (mTimer != null)
                        mTimer.Stop();
                }
                else
                {
                    if (await MessageBox.YesNoPrompt("Cancel Test", "Are you sure you want to abort the current test?"))
                    {
                        mTimer.Stop();
                        // Aborting always returns to the summary at step 9.
                        PageIndex = 9;
                    }
                }
            }
            else if (mPageIndex == 11)
            {
                PageIndex--;
            }
            else if (mPageIndex == 12)
            {
                await Navigation.PopModalAsync();
            }
            else
                PageIndex--;
        }

        // StepProgress runs even after GoHome or PopModalAsync.
        StepProgress();
    }

    private void Install_Clicked(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Clears mTestOverride and the success label, then makes the first RunSVRTest call with mTest.
    /// It builds the results view and starts a 5-second timer that calls Polled. It returns true
    /// only when data came back; a null result or any exception returns false.
    /// </summary>
    private async Task<bool> TestSVR()
    {
        SVRTestObject lData = null;
        bool lResult = false;

        try
        {
            mTestOverride = false;
            actLoading.IsRunning = true;
            lblSuccess.IsVisible = false;
            lData = await App.Instance.Api.SvrApi.RunSVRTest(mTest);
            if (lData != null)
            {
                mTestResults = new CMSVRTest(lData);
                TestResultStack.Content = mTestResults;
                UpdateTestStatus(lData.CurrentData);
                // Create is set to false after the first call, so every poll from Polled sends
                // mTest with Create false.
                mTest.Create = false;

                // A new timer is created on each successful run, and mTimer then refers to it.
                mTimer = new MyTimer(TimeSpan.FromSeconds(5), () => Polled());
                mTimer.Start();
                lResult = true;
            }
        }
        catch (Exception ex)
        {
        }
        finally
        {
            // The finally block stops the spinner whether the call succeeded, returned null or
            // threw.
            actLoading.IsRunning = false;
        }

        return lResult;
    }

    /// <summary>
    /// Each tick runs the test again. mTestOverride forces the result to count as completed.
    /// Completion marks mTest, stops the timer and shows Next, which lets Back step out of step 10
    /// without confirmation.
    /// </summary>
    private async void Polled()
    {
        SVRTestObject lData = null;

        try
        {
            lData = await App.Instance.Api.SvrApi.RunSVRTest(mTest);
            if (lData != null)
            {
                if (mTestOverride)
                    lData.Completed = true;

                if (lData.Completed)
                {
                    mTest.Completed = true;
                    mTimer.Stop();
                    lblSuccess.IsVisible = true;
                    btnBack.Text = "Cancel";
                    // This replaces the Continue label set for step 10 and shows the Next button
                    // that the step had hidden.
                    btnNext.Text = "Next";
                    Grid.SetColumnSpan(btnBack, 1);
                    btnNext.IsVisible = true;
                }

                // Results and status are refreshed on every tick that returns data, including the
                // one that completes the test.
                mTestResults.Update(lData);
                UpdateTestStatus(lData.CurrentData);
            }
        }
        catch (Exception ex)
        {
        }
    }
}
